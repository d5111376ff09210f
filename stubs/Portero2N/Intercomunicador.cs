// Stand-in for a 2N IP intercom (a device, not rebuilt): one intercom at an address of 127.0.0.0/8, on port
// 443 over TLS, answering the HTTPS API calls the service makes, with its state in memory. Each request and
// its effect is printed. It asks for no credentials; with --rechazar it answers 401 to every call but
// /api/system/info, as an intercom whose credentials don't match.
// Start: mono Portero2N.exe <IP> [--rechazar]   (after stubs/certificado.sh)
// Typed on its console: "tarjeta <uid>" or "codigo <code>" adds what an intercom logs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;

namespace Portero2N
{
    public class Intercomunicador : IDisposable
    {
        private readonly TcpListener listener;
        private readonly X509Certificate2 certificado;
        private readonly bool rechazarCredenciales;
        private readonly Dictionary<int, int> suscripciones = new Dictionary<int, int>();
        private readonly object cerrojo = new object();

        public string IP { get; }

        /// <summary>The configuration XML, starting from values that differ from those the service wants.</summary>
        public XDocument Configuracion { get; set; } = XDocument.Parse(
            "<DeviceDatabase><DoorControl><Door><Switch>1</Switch></Door></DoorControl>" +
            "<Switches><Switch At=\"0\"><SwitchOnDuration>5</SwitchOnDuration></Switch></Switches>" +
            "<Automation><Group At=\"0\"><Source></Source></Group></Automation>" +
            "<RtspServer><Enabled>0</Enabled><AnonymousAccess>0</AnonymousAccess><Audio><Enabled>0</Enabled></Audio>" +
            "<Video><Enabled>0</Enabled><mpeg4><Framerate>25</Framerate><Resolution>5</Resolution><Bitrate>1024</Bitrate></mpeg4></Video></RtspServer>" +
            "</DeviceDatabase>");

        public List<JObject> Usuarios { get; } = new List<JObject>();

        public List<JObject> Eventos { get; } = new List<JObject>();

        /// <summary>Every request received, as "METHOD path".</summary>
        public List<string> Peticiones { get; } = new List<string>();

        public Intercomunicador(string ip, bool rechazarCredenciales = false)
        {
            IP = ip;
            this.rechazarCredenciales = rechazarCredenciales;
            certificado = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portero2n.pfx"), "portero2n");
            listener = new TcpListener(IPAddress.Parse(ip), 443);
        }

        public void Iniciar()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient cliente;
                    try { cliente = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Atender(cliente));
                }
            });
            Imprimir("escuchando en https://" + IP + ":443/" + (rechazarCredenciales ? " (rechaza las credenciales)" : ""));
        }

        public void Dispose() => listener.Stop();

        public void PresentarTarjeta(string uid)
        {
            lock (cerrojo)
            {
                JObject usuario = Usuarios.FirstOrDefault(u => u.SelectToken("access.card") is JArray tarjetas && tarjetas.Any(t => (string)t == uid));
                Registrar("CardEntered", new JObject { ["uid"] = uid, ["valid"] = usuario != null });
                if (usuario != null)
                    Registrar(Permitido(usuario, DateTime.Now) ? "UserAuthenticated" : "UserRejected", new JObject { ["name"] = usuario["name"], ["uuid"] = usuario["uuid"] });
            }
        }

        public void IntroducirCodigo(string codigo)
        {
            lock (cerrojo) Registrar("CodeEntered", new JObject { ["codigo"] = codigo, ["valid"] = false });
        }

        private void Registrar(string evento, JObject parametros)
        {
            var e = new JObject { ["id"] = Eventos.Count + 1, ["utcTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["event"] = evento, ["params"] = parametros };
            Eventos.Add(e);
            Imprimir("log: " + e.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>Whether the user's profile (entries D=day@hh:mm-hh:mm, the end up to 24:00) allows that moment.</summary>
        private static bool Permitido(JObject usuario, DateTime momento)
        {
            foreach (Match m in Regex.Matches((string)usuario.SelectToken("access.accessPoints[0].profiles") ?? "", @"D=(\d)@(\d\d):(\d\d)-(\d\d):(\d\d)"))
            {
                TimeSpan inicio = new TimeSpan(int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), 0), fin = new TimeSpan(int.Parse(m.Groups[4].Value), int.Parse(m.Groups[5].Value), 0);
                if (int.Parse(m.Groups[1].Value) == (int)momento.DayOfWeek && momento.TimeOfDay >= inicio && momento.TimeOfDay < fin)
                    return true;
            }
            return false;
        }

        private async Task Atender(TcpClient cliente)
        {
            try
            {
                using (cliente)
                using (var ssl = new SslStream(cliente.GetStream()))
                {
                    await ssl.AuthenticateAsServerAsync(certificado, false, SslProtocols.Tls12, false).ConfigureAwait(false);
                    string linea;
                    while ((linea = await LeerLinea(ssl).ConfigureAwait(false)) != null && linea.Length > 0)
                    {
                        var cabeceras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        string cabecera;
                        while (!string.IsNullOrEmpty(cabecera = await LeerLinea(ssl).ConfigureAwait(false)))
                            cabeceras[cabecera.Substring(0, cabecera.IndexOf(':'))] = cabecera.Substring(cabecera.IndexOf(':') + 1).Trim();
                        if (cabeceras.TryGetValue("Expect", out string expect) && expect == "100-continue")
                            await Escribir(ssl, "HTTP/1.1 100 Continue\r\n\r\n").ConfigureAwait(false);
                        byte[] cuerpo = new byte[cabeceras.TryGetValue("Content-Length", out string longitud) ? int.Parse(longitud) : 0];
                        for (int leidos = 0; leidos < cuerpo.Length;)
                            leidos += await ssl.ReadAsync(cuerpo, leidos, cuerpo.Length - leidos).ConfigureAwait(false);
                        string[] partes = linea.Split(' ');
                        var (codigo, tipo, respuesta) = Responder(partes[0], partes[1], cabeceras.TryGetValue("Content-Type", out string ct) ? ct : "", Encoding.UTF8.GetString(cuerpo));
                        byte[] datos = Encoding.UTF8.GetBytes(respuesta);
                        await Escribir(ssl, $"HTTP/1.1 {codigo} {(codigo == 200 ? "OK" : codigo == 401 ? "Unauthorized" : "Not Found")}\r\nContent-Type: {tipo}\r\nContent-Length: {datos.Length}\r\n\r\n").ConfigureAwait(false);
                        await ssl.WriteAsync(datos, 0, datos.Length).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is AuthenticationException || e is ObjectDisposedException)
            {
            }
        }

        private static Task Escribir(Stream stream, string texto)
        {
            byte[] datos = Encoding.ASCII.GetBytes(texto);
            return stream.WriteAsync(datos, 0, datos.Length);
        }

        /// <summary>
        /// Reads a line with asynchronous reads: under Mono a blocking SslStream read holds two thread-pool threads,
        /// and with a few connections kept alive the pool runs out for the service's own work.
        /// </summary>
        private static async Task<string> LeerLinea(Stream stream)
        {
            var linea = new StringBuilder();
            var b = new byte[1];
            int leidos;
            while ((leidos = await stream.ReadAsync(b, 0, 1).ConfigureAwait(false)) == 1 && b[0] != '\n')
                if (b[0] != '\r') linea.Append((char)b[0]);
            return leidos == 0 && linea.Length == 0 ? null : linea.ToString();
        }

        private (int, string, string) Responder(string metodo, string ruta, string tipoContenido, string cuerpo)
        {
            lock (cerrojo)
            {
                lock (Peticiones) Peticiones.Add(metodo + " " + ruta);
                string camino = ruta.Split('?')[0];
                if (rechazarCredenciales && camino != "/api/system/info")
                {
                    Imprimir(metodo + " " + ruta + ": 401, credenciales rechazadas");
                    return (401, "text/plain", "");
                }
                string ok = "{\"success\":true}";
                switch (metodo + " " + camino)
                {
                    case "GET /api/system/info":
                        Imprimir("GET /api/system/info");
                        return (200, "application/json", new JObject { ["success"] = true, ["result"] = new JObject { ["variant"] = "2N IP (stand-in)", ["deviceName"] = IP } }.ToString());
                    case "GET /api/config":
                        Imprimir("GET /api/config: configuración enviada");
                        return (200, "application/xml", Configuracion.ToString());
                    case "PUT /api/config":
                        string boundary = Regex.Match(tipoContenido, "boundary=\"?([^\";]+)").Groups[1].Value;
                        string parte = cuerpo.Split(new[] { "--" + boundary }, StringSplitOptions.None).First(p => Regex.IsMatch(p, "name=\"?blob-cfg"));
                        Configuracion = XDocument.Parse(parte.Substring(parte.IndexOf("\r\n\r\n") + 4).TrimEnd('\r', '\n'));
                        Imprimir("PUT /api/config: configuración nueva: Switch=" + Configuracion.XPathSelectElement("DeviceDatabase/DoorControl/Door/Switch")?.Value
                            + " SwitchOnDuration=" + Configuracion.XPathSelectElement("DeviceDatabase/Switches/Switch[@At='0']/SwitchOnDuration")?.Value
                            + " RtspServer/Enabled=" + Configuracion.XPathSelectElement("DeviceDatabase/RtspServer/Enabled")?.Value);
                        return (200, "application/json", ok);
                    case "POST /api/dir/query":
                        Imprimir("POST /api/dir/query: " + Usuarios.Count + " usuarios");
                        return (200, "application/json", new JObject { ["success"] = true, ["result"] = new JObject { ["series"] = "1", ["users"] = new JArray(Usuarios) } }.ToString());
                    case "PUT /api/dir/delete":
                        string owner = (string)JObject.Parse(cuerpo)["owner"];
                        int borrados = Usuarios.RemoveAll(u => (string)u["owner"] == owner);
                        Imprimir("PUT /api/dir/delete: " + borrados + " usuarios de " + owner + " borrados");
                        return (200, "application/json", "{\"success\":true,\"result\":{\"users\":[]}}");
                    case "PUT /api/dir/create":
                        var creados = new JArray();
                        foreach (JObject usuario in JObject.Parse(cuerpo)["users"])
                        {
                            usuario["uuid"] = Guid.NewGuid().ToString();
                            Usuarios.Add(usuario);
                            creados.Add(new JObject { ["uuid"] = usuario["uuid"] });
                            Imprimir("PUT /api/dir/create: " + usuario.ToString(Newtonsoft.Json.Formatting.None));
                        }
                        return (200, "application/json", new JObject { ["success"] = true, ["result"] = new JObject { ["users"] = creados } }.ToString());
                    // Any filter or duration in the request is ignored. Every subscription
                    // receives all events and is never removed, unlike a 2N intercom, which
                    // delivers only the event types the subscription asks for.
                    case "POST /api/log/subscribe":
                        int id = suscripciones.Count + 1;
                        suscripciones[id] = 0;
                        Imprimir("POST /api/log/subscribe: suscripción " + id);
                        return (200, "application/json", "{\"success\":true,\"result\":{\"id\":" + id + "}}");
                    case "GET /api/log/pull":
                        int suscripcion = int.Parse(Regex.Match(ruta, @"id=(\d+)").Groups[1].Value);
                        var eventos = new JArray(Eventos.Skip(suscripciones[suscripcion]));
                        suscripciones[suscripcion] = Eventos.Count;
                        Imprimir("GET /api/log/pull: " + eventos.Count + " eventos");
                        return (200, "application/json", new JObject { ["success"] = true, ["result"] = new JObject { ["events"] = eventos } }.ToString());
                    // Only prints a message and answers success; a real 2N intercom restarts on
                    // this call.
                    case "GET /api/system/restart":
                        Imprimir("GET /api/system/restart: reiniciando");
                        return (200, "application/json", ok);
                    // The switch number and action given in the query are ignored and nothing is
                    // switched. The message always names switch 1 with the configured duration,
                    // whereas a real intercom acts on the switch the query names.
                    case "GET /api/switch/ctrl":
                        Imprimir("GET " + ruta + ": el interruptor 1 abre la puerta durante "
                            + Configuracion.XPathSelectElement("DeviceDatabase/Switches/Switch[@At='0']/SwitchOnDuration")?.Value + " s");
                        return (200, "application/json", ok);
                    default:
                        Imprimir(metodo + " " + ruta + ": 404");
                        return (404, "application/json", "{\"success\":false}");
                }
            }
        }

        private void Imprimir(string texto) => Console.WriteLine("Portero2N " + IP + ": " + texto);

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Uso: mono Portero2N.exe <IP de 127.0.0.0/8> [--rechazar]");
                return;
            }
            var intercomunicador = new Intercomunicador(args[0], args.Contains("--rechazar"));
            intercomunicador.Iniciar();
            string linea;
            while ((linea = Console.ReadLine()) != null)
            {
                string[] partes = linea.Trim().Split(new[] { ' ' }, 2);
                if (partes.Length == 2 && partes[0] == "tarjeta")
                    intercomunicador.PresentarTarjeta(partes[1].Trim());
                else if (partes.Length == 2 && partes[0] == "codigo")
                    intercomunicador.IntroducirCodigo(partes[1].Trim());
                else if (linea.Trim().Length > 0)
                    Console.WriteLine("Órdenes: tarjeta <uid> | codigo <código>");
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
