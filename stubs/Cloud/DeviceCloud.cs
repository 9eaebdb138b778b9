// Stand-in for the device cloud the app calls over HTTPS, and for the unit that posts its record
// to it. Holds registrations and the unit's record in memory, starting from unit.txt; answers
// GET /{SubHost}/NAME.php?... as the app's code expects, one console line a request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DeviceCloud
{
    public class Account
    {
        public bool Active = true;
        public string Name = "", Email = "", Pw = "", VerCode = "", Sid = "1";
    }

    public class CloudServer
    {
        public readonly Dictionary<string, Account> Registrations = new Dictionary<string, Account>();
        /// <summary>The unit's record: WiFi FVer MPoll MDiags pwr filter diags, and Time when set.</summary>
        public readonly Dictionary<string, string> Unit = new Dictionary<string, string>();
        public string[] Data;
        readonly TextWriter log;

        public CloudServer(string dataFile, TextWriter log)
        {
            this.log = log;
            foreach (string line in File.ReadAllLines(dataFile).Where(l => l.Contains('=') && !l.StartsWith("#")))
            {
                string key = line.Substring(0, line.IndexOf('=')), value = line.Substring(key.Length + 1);
                if (key == "registration") Registrations[value.Split(',')[0]] = new Account { Active = value.Split(',')[1] == "1" };
                else if (key == "data") Data = value.Split(',');
                else Unit[key] = value;
            }
        }

        public int Options1
        {
            get => int.Parse(Data[16]);
            set => Data[16] = value.ToString();
        }

        public string Answer(string name, IQueryCollection q)
        {
            string uid = q["uid"];
            Registrations.TryGetValue(uid ?? "", out Account r);
            if (name.StartsWith("get-registration"))
            {
                if (r == null) return "Not registered";
                if (!r.Active) return "active=0<br>";
                return "active=1<br>" + (r.Email == "" ? "" :
                    $"name={r.Name}<br>email={r.Email}<br>pw={r.Pw}<br>vercode={r.VerCode}<br>uid={uid}<br>sid={r.Sid}<br>");
            }
            if (name.StartsWith("register"))
            {
                if (r != null && !r.Active) return "active=0";
                if (r != null && r.Email != "" && (r.VerCode == "" || r.Email != q["email"]))
                    return $"Already registered<br>email={r.Email}<br>pw={r.Pw}<br>";
                if (r == null) Registrations[uid] = r = new Account { Sid = q["sid"] };
                if (r.VerCode == "")
                {
                    r.Name = q["name"]; r.Email = q["email"];
                }
                r.Pw = q["pw"];
                r.VerCode = "";
                return "Registration complete";
            }
            if (name.StartsWith("get-verification-code"))
            {
                if (r == null || r.Email == "" || r.Email != q["email"]) return "fail";
                r.VerCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
                log.WriteLine($"email to {r.Email}: your verification code is {r.VerCode}");
                return "Verification code sent";
            }
            if (name.StartsWith("get-cloud-data"))
            {
                if (r == null || !r.Active) return "*No data found";
                string time = Unit.TryGetValue("Time", out string t) ? t : DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                return $"WiFi={Unit["WiFi"]}\nTime={time}\nMPoll={Unit["MPoll"]}\nSid={r.Sid}\nFVer={Unit["FVer"]}\nMDiags={Unit["MDiags"]}\n" +
                    $"pwr={Unit["pwr"]}\nfilter={Unit["filter"]}\ndata={string.Join(",", Data)}\ndiags={Unit["diags"]}\n";
            }
            if (name.StartsWith("set-device-control"))
            {
                if (r == null) return "fail";
                if (q.ContainsKey("stemp")) Data[2] = q["stemp"];
                if (q.ContainsKey("vlevel")) Data[6] = q["vlevel"];
                if (q.ContainsKey("btoast")) Data[0] = q["btoast"];
                if (q.ContainsKey("pwr")) Unit["pwr"] = q["pwr"];
                string[] x = ((string)q["xctrl"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i + 1 < x.Length; i += 2)
                {
                    bool on = x[i + 1] == "1";
                    if (x[i] == "1") Options1 = on ? Options1 | 4 : Options1 & ~4;
                    if (x[i] == "2") Options1 = on ? (Options1 | 16) & ~32 : Options1 & ~48;
                    if (x[i] == "3") Options1 = on ? Options1 | 48 : Options1 & ~48;
                }
                return "Update successful";
            }
            if (name.StartsWith("delete-registration"))
            {
                if (r == null || q["hash"] != DeleteHash(uid)) return "fail";
                Registrations.Remove(uid);
                return "Registration Deleted";
            }
            return "fail";
        }

        // The check value the app sends with a delete, computed from the product id.
        static string DeleteHash(string uid)
        {
            int hash = 444003362;
            foreach (char c in uid) hash += c * ((c & 5) == 0 ? 883222 : 247934);
            return hash.ToString();
        }

        /// <summary>Starts the cloud on localhost over HTTPS; port 0 takes a free one.</summary>
        public static WebApplication Start(int port, TextWriter log, out CloudServer cloud)
        {
            var state = cloud = new CloudServer(Path.Combine(AppContext.BaseDirectory, "unit.txt"), log);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            X509Certificate2 certificate = Certificate();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
            var app = builder.Build();
            app.MapGet("/{**path}", (HttpContext context, string path) =>
            {
                string name = path.Split('/').Last();
                string reply;
                lock (state) reply = state.Answer(name, context.Request.Query);
                log.WriteLine(name + context.Request.QueryString + " -> " + reply.Replace("\n", " "));
                return reply;
            });
            app.StartAsync().Wait();
            return app;
        }

        // A self-signed certificate for localhost, made once, kept, and trusted by this user. Its
        // subject differs from CN=localhost, which a machine may already trust for another key.
        static X509Certificate2 Certificate()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "cytator-cloud", "cloud.pfx");
            if (!File.Exists(file))
            {
                using RSA key = RSA.Create(2048);
                var request = new CertificateRequest("CN=CYTATOR device cloud stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, made.Export(X509ContentType.Pfx));
            }
            X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12FromFile(file, null);
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            if (!store.Certificates.Contains(certificate)) store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
            return certificate;
        }

        public static void Main(string[] args)
        {
            var app = Start(args.Length > 0 ? int.Parse(args[0]) : 5443, Console.Out, out _);
            Console.WriteLine("device cloud stand-in on https://localhost:" + (args.Length > 0 ? args[0] : "5443"));
            app.WaitForShutdown();
        }
    }
}
