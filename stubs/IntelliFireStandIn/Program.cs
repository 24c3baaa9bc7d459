// Stand-in for the IntelliFire WiFi module and the IntelliFire cloud, which cannot be had here.
// Program: runs the stand-in and takes typed lines from stdin ("height 2", "error 642", "show", "module off", "quit").
using System;
using System.Threading;

namespace IntelliFireStandIn
{
    public static class Program
    {
        const string usage =
            "options: --module ADDRESS[:PORT] (127.0.0.1:80)  --cloud-port N (18577)  --no-discovery  --long-poll SECONDS (50)\n" +
            "         --user NAME (user@example.com)  --password TEXT (secret)\n" +
            "lines:   [serial] KEY VALUE (e.g. height 2, power 1, error 642, error 0)  show  module off  module on  quit";

        public static int Main(string[] args)
        {
            string address = "127.0.0.1";
            int port = 80, cloudPort = 18577;
            bool discovery = true;
            StandIn standIn = new StandIn { onLog = text => Console.WriteLine(text) };
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
                    switch (args[i])
                    {
                        case "--module":
                            string[] hp = next().Split(':');
                            address = hp[0];
                            if (hp.Length > 1) port = int.Parse(hp[1]);
                            break;
                        case "--cloud-port": cloudPort = int.Parse(next()); break;
                        case "--no-discovery": discovery = false; break;
                        case "--long-poll": standIn.longPollSeconds = int.Parse(next()); break;
                        case "--user": standIn.Account.username = next(); break;
                        case "--password": standIn.Account.password = next(); break;
                        default: throw new ArgumentException("unknown option " + args[i]);
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                Console.Error.WriteLine(e.Message + "\n" + usage);
                return 2;
            }

            try
            {
                standIn.startModule(address, port);
                Console.WriteLine("module: http://" + address + ":" + port + "/ (/poll, /get_challenge, /post)");
                if (discovery) { standIn.startDiscovery(); Console.WriteLine("discovery: UDP 3785, answers IFT-search to port 55555"); }
                standIn.startCloud(cloudPort);
                Console.WriteLine("cloud: " + standIn.cloudUrl + " (set it as the driver's Mock Url), long poll " + standIn.longPollSeconds + " s");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("could not start: " + e.Message);
                standIn.Dispose();
                return 1;
            }
            Console.WriteLine("account: " + standIn.Account.username + " / " + standIn.Account.password + " (user id " + standIn.Account.userId + ")");
            foreach (Fireplace f in standIn.Fireplaces)
                Console.WriteLine("fireplace: " + f.serial + " \"" + f.name + "\" " + f.brand + ", api key " + f.apiKey);
            Console.WriteLine(usage);

            while (true)
            {
                string line = Console.ReadLine();
                if (line == null) { Thread.Sleep(Timeout.Infinite); }      // stdin closed: keep serving until killed
                line = line.Trim();
                if (line == "") continue;
                try
                {
                    switch (line)
                    {
                        case "quit": standIn.Dispose(); return 0;
                        case "show": foreach (Fireplace f in standIn.Fireplaces) Console.WriteLine(f.poll()); break;
                        case "module off": standIn.stopModule(); Console.WriteLine("module off"); break;
                        case "module on": standIn.startModule(standIn.moduleAddress, standIn.modulePort); Console.WriteLine("module on"); break;
                        default: Console.WriteLine(standIn.change(line)); break;
                    }
                }
                catch (Exception e) { Console.WriteLine("? " + e.Message); }
            }
        }
    }
}
