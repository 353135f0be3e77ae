/*
 * Checks for id, path and exe arguments, then has an Updater finish installing the product while
 * its messages print to the console.
 */
namespace UpdateInstaller
{
    class Program
    {
        static void Main(string[] args)
        {
            var argumenti = new Arguments(args);
            // Any missing argument ends the program silently, with no install and no output.
            if (argumenti["id"] == null) return;
            if (argumenti["exe"] == null) return;
            if (argumenti["path"] == null) return;

            var updater = new Updater();
            // Subscribing before the install call lets messages raised during it reach the
            // console.
            updater.Message += new UpdaterMessageEventHandler(updater_Message);
            updater.FinishInstallProduct(argumenti["id"], argumenti["path"], argumenti["exe"]);
        }

        static void updater_Message(object sender, UpdaterMessageEventArgs e)
        {
            System.Console.WriteLine(e.Messaage);
        }

    }
}
