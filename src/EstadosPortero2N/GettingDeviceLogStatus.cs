/*
 * Downloads the 2N device's event log and stores card and code entries as access records, with a
 * location record when the device has a zone. Each card or code event is paired with an
 * immediately following authenticated or rejected event, which gives the person id and whether
 * access was allowed; that second event is then consumed. Records already in the database with the
 * same fields are skipped. All inserts are sent in one submit after the loop. HTTP errors and
 * other errors update the status description and the log, and every failure returns false.
 */
namespace Servicio_Porteros2N.EstadosPortero2N
{
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using BD;
    using Servicio_Porteros2N.View;
    using PAComun;
    using PAComun.Zonas;
    using Resource = Properties.Resource;

    /// <summary>
    /// Represents the 2N device's status of getting last logs' data.
    /// </summary>
    public class GettingDeviceLogStatus : GenericStatus2NDevice
    {
        /// <summary>
        /// Gets the description to be displayed when entering this status.
        /// </summary>
        public override string InitialStatusDescription => string.Format(Resource.DownloadingDeviceLog, portero2N?.Nombre);
        
        /// <summary>
        /// Code for this status' work.
        /// </summary>
        /// <param name="token">Token for eventually cancelling this work.</param>
        /// <returns>True if this work has to be stopped and false otherwise.</returns>
        protected override async Task<bool> Process(CancellationToken token)
        {
            try
            {
                if (!token.IsCancellationRequested)
                {
                    portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 157290514u, string.Format(Resource.DownloadingDeviceLog, portero2N.Nombre));

                    var result = await this.portero2N.GetDeviceLog(token);

                    using (var conexionDatos = new BDDataContext())
                    {
                        // An index loop is used because pairing an entry with its result event
                        // advances the index past that result.
                        for (int i = 0; i < result.Count; i++)
                        {
                            var item = result[i];
                            // Device times are Unix seconds in UTC and are stored as local time;
                            // rows start with identification type 0, but only card and code events
                            // are ever inserted.
                            var acceso = new ACC_Acceso()
                            {
                                Fecha = DateTimeOffset.FromUnixTimeSeconds(item.UtcTime).DateTime.ToLocalTime(),
                                IDRecurso = this.portero2N.TerminalID,
                                IDTipoIdentificacion = 0
                            };

                            // Any other event, including an unpaired result event, produces no
                            // record.
                            if (item.Event == "CardEntered" || item.Event == "CodeEntered")
                            {
                                if (item.Event == "CardEntered")
                                {
                                    // Card entries are stored as identification type 1 with the
                                    // card UID, and code entries as type 3 with the entered code.
                                    acceso.IDTipoIdentificacion = 1;
                                    acceso.Codigo = item.Params.Uid;
                                }
                                else
                                {
                                    acceso.IDTipoIdentificacion = 3;
                                    acceso.Codigo = item.Params.Codigo;
                                }

                                // Guards the look-ahead so the last event in the log is never
                                // paired.
                                if (i + 1 < result.Count)
                                {
                                    var nextItem = result[i + 1];
                                    if (nextItem.Event == "UserAuthenticated" || nextItem.Event == "UserRejected")
                                    {
                                        // Reads the person id from the part of the user name
                                        // before the first underscore, matching the
                                        // "id_name,surname" names that
                                        // CheckingUserAccessPermissions creates; "15_Ana,Ruiz"
                                        // gives 15. Authenticated becomes state 1 and allowed, and
                                        // rejected becomes state 3 and denied.
                                        if (int.TryParse(nextItem.Params.Name.Split('_')[0], out int personID))
                                        {
                                            acceso.IDPersona = personID;

                                            if (nextItem.Event == "UserAuthenticated")
                                            {
                                                acceso.IDTipoEstado = 1;
                                                acceso.Permitido = true;
                                            }
                                            else if (nextItem.Event == "UserRejected")
                                            {
                                                acceso.IDTipoEstado = 3;
                                                acceso.Permitido = false;
                                            }
                                        }
                                        else
                                        {
                                            // A name without a numeric prefix leaves the person
                                            // unset and stores state 2, denied.
                                            acceso.IDTipoEstado = 2;
                                            acceso.Permitido = false;
                                        }

                                        // Skips the result event so it is not processed again as
                                        // an entry of its own.
                                        i++;
                                    }
                                    else
                                    {
                                        // With no result event after the entry, the device's Valid
                                        // flag selects state 5 or state 2; neither the person nor
                                        // the allowed flag is set.
                                        if (item.Params.Valid)
                                        {
                                            acceso.IDTipoEstado = 5;
                                        }
                                        else
                                        {
                                            acceso.IDTipoEstado = 2;
                                        }
                                    }
                                }
                                else
                                {
                                    if (item.Params.Valid)
                                    {
                                        acceso.IDTipoEstado = 5;
                                    }
                                    else
                                    {
                                        acceso.IDTipoEstado = 2;
                                    }
                                }

                                // A record is inserted only if no stored access matches on person,
                                // date, resource, identification type, state and allowed flag;
                                // Equals also matches two null person ids.
                                if (!conexionDatos.ACC_Accesos.Any(x => Equals(x.IDPersona, acceso.IDPersona) && x.Fecha == acceso.Fecha && x.IDRecurso == acceso.IDRecurso && x.IDTipoIdentificacion == acceso.IDTipoIdentificacion && x.IDTipoEstado == acceso.IDTipoEstado && x.Permitido == acceso.Permitido))
                                {
                                    conexionDatos.ACC_Accesos.InsertOnSubmit(acceso);
                                    // A location is written only when the device has a zone and
                                    // the access was tied to a person.
                                    if (this.portero2N.ZoneID is int zoneID && acceso.IDPersona is int personID)
                                    {
                                        var localizacion = new LOC_Localizacion()
                                        {
                                            Fecha = acceso.Fecha,
                                            IDPersonaLocalizada = acceso.IDPersona,
                                            IDZona = this.portero2N.ZoneID,
                                            IDRecursoTag = acceso.IDRecurso
                                        };
                                        var zone = conexionDatos.PLA_Zonas.Where(x => x.ID == zoneID).FirstOrDefault();
                                        // For zones placed on a plan, the location gets the parent
                                        // zone that has the plan and the centre point of the
                                        // zone's area; for example, an X coordinate of 100 and a
                                        // width of 40 give 120.
                                        if (zone is PLA_Zona datosPlano && datosPlano.EsObjetoDePlano)
                                        {
                                            var configuracion = datosPlano.LeerConfiguracion();
                                            localizacion.IDZonaPlano = datosPlano.DaZonaPadreConPlano(conexionDatos);
                                            localizacion.X = ((PAComun.Zonas.CoordenadasTotales.CoordenadaX(datosPlano) + (configuracion.Area.Width / 2)));
                                            localizacion.Y = ((PAComun.Zonas.CoordenadasTotales.CoordenadaY(datosPlano) + (configuracion.Area.Height / 2)));
                                        }

                                        conexionDatos.LOC_Localizacions.InsertOnSubmit(localizacion);
                                    }
                                }
                            }
                        }
                        // A single submit commits every pending access and location together; an
                        // exception earlier in the loop leaves all of them unsaved.
                        conexionDatos.SubmitChanges();
                    }

                    // The count logged is the number of events downloaded, not the number of
                    // records inserted.
                    portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 157290514u, string.Format(Resource.DownloadingDeviceLogOK, result.Count, portero2N.Nombre));
                    return true;
                }

                return false;
            }
            catch (ArgumentNullException)
            {
                // An ArgumentNullException ends the pass without changing the status description
                // or logging.
                return false;
            }
            catch (HttpRequestException)
            {
                // An HTTP failure is shown as invalid credentials and logged as an error.
                this.CurrentStatusDescription = Resource.CredencialesInvalidas;
                portero2N?.OnModify();
                portero2N?.LogStatusData(FLogPortero2N.TipoMensaje.Error, 1193319u, Resource.CredencialesInvalidas);
                return false;
            }
            catch (Exception e)
            {
                // Any other error is shown as undefined and its exception is logged.
                this.CurrentStatusDescription = Resource.UndefinedError;
                portero2N?.OnModify();
                portero2N?.LogException(e, 153692467u);
                return false;
            }
        }
    }
}
