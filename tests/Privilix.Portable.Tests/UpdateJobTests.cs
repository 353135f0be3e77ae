using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using JalvaRel.CommonControlos;
using UpdateInstaller;
using Xunit;

namespace Privilix.Portable.Tests
{
    /// <summary>
    /// The steps of UpdateWindow.Check (a window's static, which does not load under Mono) against an update list served on
    /// this machine, as the UpdateUri setting points it there: the list read by 011's Updater, this product picked by the
    /// window's id and key, its version compared with the program's own.
    /// </summary>
    public class UpdateJobTests
    {
        /// <summary>
        /// The version CustomVersionInfo gives the program (its class reads the program's Resources, whose ResourceManager
        /// reads the exe's WPF attributes and so does not load under Mono).
        /// </summary>
        private static readonly ShortAppInfo.AppVersion Program = new ShortAppInfo.AppVersion { Major = 1, Minor = 1, Rev = "8528" };

        private static bool Check(string uri, out string version)
        {
            version = null;
            UpdateInfo info;
            if (new Updater(false).DownloadXml(uri, out info))
            {
                var product = info.GetProduct(UpdateWindow.UPDATE_ID, UpdateWindow.UPDATE_KEY);
                if (product != null && ShortAppInfo.AppVersion.Parse(product.Version).IsHigher(Program))
                {
                    version = product.Version;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Serves the list once at http://127.0.0.1:port/productinfo.xml and checks it.
        /// </summary>
        private static bool CheckServed(out string version, params ProductInfo[] products)
        {
            var list = new UpdateInfo();
            list.Products.AddRange(products);
            var file = Path.GetTempFileName();
            list.FileSerializeAs(file);
            var uri = string.Format("http://127.0.0.1:{0}/", FreePort());
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(uri);
                listener.Start();
                var serve = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    var data = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                });
                var found = Check(uri + "productinfo.xml", out version);
                serve.Wait();
                File.Delete(file);
                return found;
            }
        }

        private static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        private static ProductInfo Product(string key, string version)
        {
            return new ProductInfo { Id = Guid.Parse(UpdateWindow.UPDATE_ID), Key = key, Name = "Privilix", Version = version };
        }

        [Fact]
        public void ANewerVersionOfThisProductInTheListIsFound()
        {
            string version;
            // The build number compares as a number (10000 is above 8528); another product's entry does not count.
            Assert.True(CheckServed(out version, Product("OTHER", "9.0"), Product(UpdateWindow.UPDATE_KEY, "1.1.10000")));
            Assert.Equal("1.1.10000", version);
        }

        [Fact]
        public void NoUpdateWhenTheListHoldsNoNewerVersionOrCannotBeReached()
        {
            string version;
            Assert.False(CheckServed(out version, Product(UpdateWindow.UPDATE_KEY, "1.1.8528")));
            Assert.False(CheckServed(out version, Product(UpdateWindow.UPDATE_KEY, "1.0.9999"), Product("OTHER", "2.0")));
            Assert.False(Check(string.Format("http://127.0.0.1:{0}/productinfo.xml", FreePort()), out version));
            Assert.Null(version);
        }
    }
}
