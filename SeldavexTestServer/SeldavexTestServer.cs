/*
 * Self-hosts DataGridService as a WCF REST service on a fixed localhost URL until ENTER is
 * pressed. Main builds a WebHttpBinding with raised size limits and a custom content type mapper,
 * and adds an ISeldavexRest endpoint with WebHttpBehavior. It then opens the host and prints the
 * configured plugin folder and the registered data space engine names. On shutdown it closes the
 * host, or aborts it on a communication failure.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Description;
using SyleRo.Seldavex;
using SyleRo.Seldavex.Core;
using SyleRo.Seldavex.Core.DataSpaceEngines;
using SyleRo.Seldavex.Core.Web;
using SyleRo.Seldavex.Interface;

namespace SeldavexTestServer
{
    public class SeldavexTestServer
    {
        #region Methods

        public static void Main()
        {
            var _serviceUri = new Uri("http://localhost:3826/datagridservice");
            var _selfHost = new ServiceHost(typeof(DataGridService));
            // Every size limit gets the same 3,000,000 value, so requests larger than the
            // binding's default quotas are not rejected; the mapper decides which message format
            // each incoming content type is read as.
            var _restBinding = new WebHttpBinding
            {
                MaxReceivedMessageSize = 3000000,
                MaxBufferPoolSize = 3000000,
                MaxBufferSize = 3000000,
                ReaderQuotas =
                {
                    MaxArrayLength = 3000000,
                    MaxBytesPerRead = 3000000,
                    MaxStringContentLength = 3000000
                },
                Security =
                {
                    Mode = WebHttpSecurityMode.None
                },
                ContentTypeMapper = new SeldavexContentTypeMapper()
            };
            ServiceEndpoint _seldavexRestEndpoint = _selfHost.AddServiceEndpoint(typeof(ISeldavexRest), _restBinding, _serviceUri);
            // Without this behavior the endpoint would not dispatch plain HTTP web requests to the
            // ISeldavexRest contract.
            _seldavexRestEndpoint.Behaviors.Add(new WebHttpBehavior());

            try
            {
                _selfHost.Open();
                Console.WriteLine("Service initialized under 'http://localhost:3826/datagridservice'");
                Console.WriteLine("Plugin folder: " + ConfigurationManager.AppSettings["pluginsFolder"]);

                //Enumerating through the registered DSEs and "logging" them
                foreach (string _dseName in DataSpaceEnginesRegistry.RegisteredDataSpaceEngines.Keys)
                {
                    Console.WriteLine("Found registered DSE: " + _dseName);
                }

                Console.WriteLine("Press the ENTER key to terminate service.");
                Console.WriteLine();
                Console.ReadLine();
                _selfHost.Close();
            }
            catch (CommunicationException _ex)
            {
                Console.WriteLine("Oops! Exception: {0}", _ex.Message);
                // Abort is used here because a faulted host cannot be closed gracefully; only
                // CommunicationException is caught, so other exceptions escape Main.
                _selfHost.Abort();
            }
        }

        #endregion
    }
}
