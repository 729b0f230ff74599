/*
 * At application start, registers DataGridService at the application root, so every request path
 * is served by its catch-all operations.
 */
using System;
using System.Web.Routing;
using System.ServiceModel.Activation;

namespace SyleRo.Seldavex
{
    public class Global : System.Web.HttpApplication
    {
        private void Application_Start(object sender, EventArgs e)
        {
            RegisterRoutes();
        }

        static void RegisterRoutes()
        {
            RouteTable.Routes.Add(new ServiceRoute("", new ServiceHostFactory(), typeof(DataGridService)));
        }
    }
}
