// Stand-in for the document-management client: loads the extension and runs its jobs from the
// command line.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace PilotHost
{
    public static class Program
    {
        private const string USAGE = @"usage:
  PilotHost <storage folder> menu <file>...            the storage context menu for the files
  PilotHost <storage folder> click <item> <file>...    clicks a menu item for the files
  PilotHost <storage folder> recycle <file>            the file goes to the recycle bin
  PilotHost <storage folder> replace <file> <text>     the file's content is replaced by the text
  PilotHost import <pfx file> <password>               imports a certificate with its key";

        public static int Main(string[] args)
        {
            // Work the extension leaves running in the background reports its failures here.
            TaskScheduler.UnobservedTaskException += (s, e) => Report(e.Exception.GetBaseException());
            try
            {
                if (args.Length == 3 && args[0] == "import")
                {
                    Import(args[1], args[2]);
                    return 0;
                }
                if (args.Length < 3)
                {
                    Console.Error.WriteLine(USAGE);
                    return 2;
                }

                var host = new Host(args[0]);
                var files = args.Skip(args[1] == "click" ? 3 : 2).Select(x => System.IO.Path.Combine(host.Storage.GetStoragePath(), x)).ToList();
                switch (args[1])
                {
                    case "menu":
                        foreach (var item in host.ShowMenu(files))
                        {
                            Console.WriteLine($"{item.Name}: \"{item.Header}\" {(item.IsEnabled ? "enabled" : "disabled")}");
                        }
                        return 0;
                    case "click":
                        return RunAndPrint(host, () => host.Click(args[2], files));
                    case "recycle":
                        return RunAndPrint(host, () => host.Recycle(files[0]));
                    case "replace" when args.Length == 4:
                        return RunAndPrint(host, () => host.ReplaceContent(files[0], args[3]));
                }
                Console.Error.WriteLine(USAGE);
                return 2;
            }
            catch (Exception e)
            {
                Report(e);
                return 1;
            }
        }

        private static int RunAndPrint(Host host, Action action)
        {
            var changes = host.RunAndWait(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Report(e);
                }
            });
            // Collecting lets the runtime report background work that failed unobserved.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Console.WriteLine(changes.Any() ? string.Join(Environment.NewLine, changes) : "no changes");
            return 0;
        }

        /// <summary>
        /// Stands in for the system's certificate manager: the certificate and its key go to
        /// CurrentUser\My, and a self-signed one to CurrentUser\Root too.
        /// </summary>
        private static void Import(string path, string password)
        {
            using var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, password, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
            Console.WriteLine($"imported into My: {certificate.Subject} ({certificate.Thumbprint})");
            if (certificate.SubjectName.RawData.SequenceEqual(certificate.IssuerName.RawData))
            {
                using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
                Console.WriteLine("imported into Root: it is self-signed");
            }
        }

        private static void Report(Exception e)
        {
            Console.WriteLine($"error: {e.GetType().Name}: {e.Message.Split('\n')[0].Trim()}");
        }
    }
}
