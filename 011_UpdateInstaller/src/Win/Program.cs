/*
 * Entry point of the copied updater: it needs id, exe and path switches, returns silently when any
 * is missing, and otherwise runs the uninstall, install and relaunch while printing reported
 * messages to the console.
 */
using System;
using UpdateInstaller;


namespace UpdateInstaller.Win
{
    class Program
    {
        static void Main(string[] args)
        {
            Arguments arg = new Arguments(args);

            if (arg["id"] == null)
                return;
            if (arg["exe"] == null)
                return;
            if (arg["path"] == null)
                return;

            var updater = new Updater();
            updater.Message += updater_Message;
            updater.FinishInstallProduct(arg["id"], arg["path"], arg["exe"]);
        }

        static void updater_Message(object sender, UpdaterMessageEventArgs e)
        {
            Console.WriteLine(e.Messaage);
        }
    }
}
