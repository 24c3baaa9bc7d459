// Stand-in for the IntelliFire WiFi module and the IntelliFire cloud, which cannot be had here.
// Program: runs the stand-in and takes typed lines from stdin ("height 2", "error 642", "show", "module off", "quit").
using System;
using System.Threading;

namespace IntelliFireStandIn
{
    public static class Program
    {
        const string usage = "lines: [serial] KEY VALUE (e.g. height 2, power 1, error 642, error 0)  show  module off  module on  quit";

        public static int Main()
        {
            StandIn standIn = new StandIn { onLog = text => Console.WriteLine(text) };

            try
            {
                standIn.startModule();
                Console.WriteLine("module: http://" + standIn.moduleAddress + ":" + standIn.modulePort + "/ (/poll, /get_challenge, /post)");
                standIn.startDiscovery();
                Console.WriteLine("discovery: UDP 3785, answers IFT-search to port 55555");
                standIn.startCloud(18577);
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
