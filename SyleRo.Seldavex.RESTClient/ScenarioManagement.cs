/*
 * Keeps Communication templates in a dictionary keyed by CommunicationName. The constructor fills
 * it from the current UI culture's resources, each a Communication XML string parsed by
 * ParseScenario, and LoadScenarios replaces it with a caller's list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using SyleRo.Seldavex.RESTClient.Properties;

namespace SyleRo.Seldavex.RESTClient
{
	public class ScenarioManagement
	{
		private readonly Dictionary<string, Communication> _scenarios = new Dictionary<string, Communication>();

		public ScenarioManagement()
		{
			LoadStandardScenarios();
		}

		public void LoadStandardScenarios()
		{
			_scenarios.Clear();

			var resourceManager = Resources.ResourceManager;
			var resourceSet = resourceManager.GetResourceSet(System.Globalization.CultureInfo.CurrentUICulture, true, true);

			foreach (System.Collections.DictionaryEntry entry in resourceSet)
			{
				var scenarioXml = (string)resourceManager.GetObject((string)entry.Key);
				var scenario = ParseScenario(scenarioXml);
				// A duplicate or null CommunicationName makes Add throw, leaving the dictionary
				// partly filled.
				_scenarios.Add(scenario.CommunicationName, scenario);
			}
		}

		public void LoadScenarios(List<Communication> scenarios)
		{
			_scenarios.Clear();

			foreach (var scenario in scenarios)
			{
				_scenarios.Add(scenario.CommunicationName, scenario);
			}
		}

		public string[] GetScenarioNames()
		{
			return _scenarios.Keys.ToArray();
		}

		public Communication LoadScenario(string key)
		{
			// An unknown name throws KeyNotFoundException; the stored object itself is returned,
			// so edits to it change the scenario.
			return _scenarios[key];
		}

		private static Communication ParseScenario(string scenario)
		{
			var deserializer = new XmlSerializer(typeof(Communication));
			Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(scenario));
			return (Communication)deserializer.Deserialize(stream);
		}
	}
}
