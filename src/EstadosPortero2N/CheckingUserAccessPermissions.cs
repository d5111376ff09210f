/*
 * Builds the list of users for a 2N device from this week's reader permissions in the database and
 * sends it to the device if it differs from the last package sent. Permission rows for the
 * device's terminal are grouped by person. Each person becomes one user whose access profile
 * string has one day-and-time window per permission row, and whose card code comes from the
 * person's resource configuration. When the package differs from the one kept in the field, every
 * user is deleted from the device and the new set is created. The new package is then stored as
 * the baseline for the next pass.
 */
namespace Servicio_Porteros2N.EstadosPortero2N
{
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using BD;
    using Servicio_Porteros2N.Model;
    using Servicio_Porteros2N.Tools;
    using Servicio_Porteros2N.View;
    using Resource = Properties.Resource;

    /// <summary>
    /// Represents the status of checking changes to the device's access control.
    /// </summary>
    public class CheckingUserAccessPermissions : GenericStatus2NDevice
    {
        /// <summary>
        /// The last computed 2N device's package for controlling peoples access permissions.
        /// </summary>
        private UsersCreation2NDevicePackage lastUsersCreation2NDevicePackage;


        /// <summary>
        /// Gets the description to be displayed when entering this status.
        /// </summary>
        public override string InitialStatusDescription =>
            Resource.CheckingUserAccessChanges;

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
                    portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 142047041, Resource.CheckingUserAccessChanges);

                    UsersCreation2NDevicePackage users = new UsersCreation2NDevicePackage();
                    using (var conexiondatos = new BDDataContext())
                    {
                        // Limits the resources that can carry a person's card to the two resource
                        // type ids shown.
                        var resources = conexiondatos.REC_Recursos.Where(recurso =>
                            recurso.IDTipoRecurso == -2 ||
                            recurso.IDTipoRecurso == -78);

                        // Permissions are read for the whole current week, not from today onwards.
                        DateTime weekStart = System.DateTime.Today.FirstDayOfWeek();
                        DateTime weekEnd = weekStart.LastDayOfWeek();

                        // Each lookup group holds every permission row of one person id for the
                        // current week, so one user is built per person.
                        var persona_accesos = conexiondatos.ACC_LeerPermisosLector(portero2N.TerminalID, weekStart, weekEnd).ToLookup(o => o.IDPersona);

                        foreach (var persona_acceso in persona_accesos)
                        {
                            var configuracionResource =
                                from datos_persona in conexiondatos.PAC_Personas
                                where datos_persona.ID == persona_acceso.Key
                                join persona_recurso in resources on datos_persona.ID equals persona_recurso.IDPersona
                                into persona_recursos from pc in persona_recursos.DefaultIfEmpty()
                                select new { ID = datos_persona.ID, Nombre = datos_persona.Nombre, Apellidos = datos_persona.Apellidos, tarjeta = pc.LeerConfiguracion() };

                            // Only the first joined row is used, so a person with several matching
                            // resources contributes one card at most.
                            var persona = configuracionResource.FirstOrDefault();
                            // Permission rows whose person id has no record in PAC_Personas
                            // produce no user.
                            if (persona != null)
                            {
                                string access = "";
                                User user = new User();
                                // The person id comes first, before the underscore, because
                                // GettingDeviceLogStatus reads it back by splitting the device's
                                // user name on '_'; for example ID 15, "Ana" and "Ruiz" give
                                // "15_Ana,Ruiz".
                                user.Name = persona.ID + "_" + persona.Nombre + "," + persona.Apellidos;
                                user.Owner = "QUALETO";
                                user.Access = new Access();

                                foreach (var acceso in persona_acceso)
                                {
                                    Console.WriteLine(acceso);
                                    // A missing start minute means midnight and a missing end
                                    // minute means 1440, which is a full day; for example 480 to
                                    // 1020 gives 08:00-17:00, and 0 to 1440 gives 00:00-24:00.
                                    TimeSpan inicio = TimeSpan.FromMinutes(acceso.MinutoInicio ?? 0);
                                    TimeSpan final = TimeSpan.FromMinutes(acceso.MinutoFin ?? 1440);
                                    // Each window becomes "D=day@start-end;", with day as the
                                    // DayOfWeek number where Sunday is 0. The end is built from
                                    // TotalHours so a full day prints 24:00 instead of wrapping to
                                    // 00:00. For example, a Monday row from 480 to 1020 gives
                                    // "D=1@08:00-17:00;".
                                    access += string.Format("D={0}@{1:hh\\:mm}-{2:00}:{3:00};", (int)acceso.Fecha?.DayOfWeek, inicio, (int)final.TotalHours, final.Minutes);
                                }

                                // Removes only the separator after the last window; a lookup group
                                // always has at least one row, so the string is never empty here.
                                access = access.TrimEnd(';');

                                user.Access.AccessPoints.Add(new AccessPoint() { Enabled = true, Profiles = access });
                                user.Access.AccessPoints.Add(new AccessPoint() { Enabled = true, Profiles = access });

                                // A card is added only for RFID or MiFare configurations; any
                                // other configuration, or none, leaves the user without a card.
                                if (persona.tarjeta is PAComun.ConfiguracionRecursosXML.Dispositivo_RFID RFID)
                                    user.Access.Card.Add(RFID.CodigoRFID);
                                else if (persona.tarjeta is PAComun.ConfiguracionRecursosXML.Dispositivo_MiFare Mifare)
                                    user.Access.Card.Add(Mifare.CodigoRFID);
                                users.Users.Add(user);
                            }
                        }
                    }

                    // Users are deleted before they are created, so the device ends up holding
                    // only the set built in this pass.
                    if (lastUsersCreation2NDevicePackage != users)
                    {
                        portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 142047042, Resource.UserAccessChangesFound);

                        await portero2N.DeleteAllUsers().ConfigureAwait(false);
                        await portero2N.CreateUsers(users).ConfigureAwait(false);

                        portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 142047043, Resource.UserAccessChangedOK);
                    }
                    else
                    {
                        portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 142047044, Resource.UserAccessChangesNotFound);
                    }

                    // Stored after every completed pass, whether or not the device was updated.
                    lastUsersCreation2NDevicePackage = users;

                    return true;
                }

                return false;
            }
            catch (TaskCanceledException)
            {
                // Cancellation during the device calls is logged as information only; the status
                // description is left as it was.
                portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 142047048, Resource.UserAccessChangedError);
                return false;
            }
            catch (HttpRequestException)
            {
                // An HTTP failure is reported to the view as an access update error and logged
                // with the invalid-credentials text.
                CurrentStatusDescription = Resource.UserAccessChangedError;
                portero2N?.OnModify();
                portero2N?.LogStatusData(FLogPortero2N.TipoMensaje.Error, 1193319, Resource.CredencialesInvalidas);
                return false;
            }
            catch (Exception e)
            {
                CurrentStatusDescription = Resource.UndefinedError;
                portero2N?.OnModify();
                portero2N?.LogException(e, 142047046);
                return false;
            }
        }
    }
}
