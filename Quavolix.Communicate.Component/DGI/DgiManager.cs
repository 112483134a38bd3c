/*
 * Tracks devices by MN in a static concurrent dictionary that every session feeds. The first
 * session from an MN creates a Dgi with four pending command codes. Each later session whose CN is
 * still pending, or is 3020, refreshes the version and registers its pollutants, then drops that
 * code. RegistOver turns true once no codes remain, and after that sessions change nothing.
 */
using Quavolix.Communicate.Common.Collections;
using Quavolix.Communicate.Config;
using Quavolix.Communicate.Config.Entity;
using Quavolix.Communicate.Core.Interface;
using System.Collections.Concurrent;

namespace Quavolix.Communicate.Component.DGI
{
	public class DgiManager
	{
		private static ConcurrentDictionary<string, Dgi> _DGI = new ConcurrentDictionary<string, Dgi>();

		public static void OnRecieveSession(ISession session)
		{
			RegisteDGI(session);
		}

		private static void RegisteDGI(ISession session)
		{
			Dgi dgi = GetDgi(session.MN);
			if (dgi == null)
			{
				dgi = new Dgi
				{
					MN = session.MN,
					Version = session.FlagV,
					PW = session.PW
				};
				dgi.CommandDict.Add("2011", value: false);
				dgi.CommandDict.Add("2051", value: false);
				dgi.CommandDict.Add("2061", value: false);
				dgi.CommandDict.Add("3020", value: false);
				_DGI.TryAdd(session.MN, dgi);
			}
			if (!dgi.RegistOver)
			{
				// A CN of 3020 is handled even after its own entry was removed, as long as other
				// codes are still pending.
				if ((dgi.CommandDict.ContainsKey(session.CN) && !dgi.CommandDict[session.CN]) || session.CN == "3020")
				{
					UpdateDGIBySession(dgi, session);
					dgi.CommandDict.Remove(session.CN);
				}
				// For example, after 2011, 2051, 2061 and 3020 have each arrived once, the count
				// is 0 and registration ends.
				dgi.RegistOver = dgi.CommandDict.Count == 0;
			}
		}

		private static void UpdateDGIBySession(Dgi dgi, ISession session)
		{
			// An empty or missing version in the session keeps the stored one.
			dgi.Version = (string.IsNullOrEmpty(session.FlagV) ? dgi.Version : session.FlagV);
			if (session.SessionData.PolValues == null)
			{
				return;
			}
			// The empty key holds packet-level fields, so a PolId there names the packet's
			// pollutant.
			if (session.SessionData.PolValues[string.Empty].ContainsKey("PolId"))
			{
				string polCode = session.SessionData.PolValues[string.Empty]["PolId"][0];
				RegistPollutant(dgi, polCode);
			}
			// Every key, including the empty one, is tried as a pollutant code.
			foreach (string key in session.SessionData.PolValues.Keys)
			{
				RegistPollutant(dgi, key);
			}
		}

		private static void RegistPollutant(Dgi dgi, string polCode)
		{
			Pollutant pollutant = ConfigManager.GetPollutant(polCode);
			// Codes that ConfigManager does not resolve to a pollutant are skipped, and the maps
			// are created only when the first code resolves.
			if (pollutant != null)
			{
				if (dgi.PollutanCode == null)
				{
					dgi.PollutanCode = new DataValue<Pollutant>();
				}
				if (dgi.PollutantBase == null)
				{
					dgi.PollutantBase = new DataValue<Pollutant>();
				}
				dgi.PollutanCode[pollutant.PolCode] = pollutant;
				dgi.PollutantBase[pollutant.BaseCode] = pollutant;
			}
		}

		public static Dgi GetDgi(string mn)
		{
			// Returns null for an MN that has not been seen yet.
			if (!_DGI.ContainsKey(mn))
			{
				return null;
			}
			return _DGI[mn];
		}
	}
}
