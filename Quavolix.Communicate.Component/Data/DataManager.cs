/*
 * Turns each session's pollutant and parameter values into text lines by filling the command's
 * field template and formatting it with DataFormat. The lines go to a DataCache keyed by ST and
 * CN, which is created the first time that key is seen. The empty key of PolValues holds
 * packet-level fields that act as a fallback for every line, and it gets a fresh PackageID for
 * each packet.
 */
using Quavolix.Communicate.Common.Buffer;
using Quavolix.Communicate.Common.Collections;
using Quavolix.Communicate.Config;
using Quavolix.Communicate.Config.Entity;
using Quavolix.Communicate.Core.Interface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Quavolix.Communicate.Component.Data
{
	public class DataManager
	{
		private static DataStore _DataStoreConfig = ConfigManager.GetServerConfig().StoreConfig;

		private const string PolKeyword = "PolCode";

		private const string PolId = "PolId";

		private const string ParKeyword = "Parid";

		private const string PackageID = "PackageID";

		private static ConcurrentDictionary<string, DataCache> _DataCache = new ConcurrentDictionary<string, DataCache>();

		public void OnRecieveData(ISession session)
		{
			StringBuffer stringBuffer = FormatData(session);
			if (stringBuffer == null)
			{
				return;
			}
			// For example ST "32" with CN "2011" gives the key "32_2011", so one cache serves all
			// devices sending that pair.
			string key = session.ST + "_" + session.CN;
			if (!_DataCache.ContainsKey(key))
			{
				_DataCache.TryAdd(key, new DataCache
				{
					ST = session.ST,
					CN = session.CN
				});
			}
			_DataCache[key].Push(stringBuffer);
		}

		private static string Convert(string dfItem, string value)
		{
			// Every field value is returned unchanged.
			return value;
		}

		private static string ConvertDateTime(string yyyymmddhhmmss)
		{
			// Expects at least 14 digits and splits them 4-2-2 and 2-2-2 into "YYYY-MM-DD
			// hh:mm:ss"; shorter input makes Substring throw.
			return yyyymmddhhmmss.Substring(0, 4) + "-" + yyyymmddhhmmss.Substring(4, 2) + "-" + yyyymmddhhmmss.Substring(6, 2) + " " + yyyymmddhhmmss.Substring(8, 2) + ":" + yyyymmddhhmmss.Substring(10, 2) + ":" + yyyymmddhhmmss.Substring(12, 2);
		}

		private StringBuffer FormatData(ISession session)
		{
			Command command = session.Command;
			if (command == null)
			{
				return null;
			}
			// A capacity estimate of one line per pollutant key plus 18 per parameter group: 3
			// keys and 2 groups give 3 + 36 = 39.
			StringBuffer stringBuffer = new StringBuffer(session.SessionData.PolValues.Count + session.SessionData.ParValues.Count * 18);
			Dictionary<string, string> dataTemplate = command.GetDataTemplate();
			DataValue<List<string>> dataValue = session.SessionData.PolValues[string.Empty];
			if (dataValue != null && dataValue.Count > 0)
			{
				// The GUID is added to the shared packet-level fields, so every line from this
				// packet carries the same PackageID.
				dataValue.Add(PackageID, new List<string>
				{
					Guid.NewGuid().ToString()
				});
			}
			foreach (string key in session.SessionData.PolValues.Keys)
			{
				if (key == string.Empty)
				{
					continue;
				}
				Pollutant pollutant = ConfigManager.GetPollutant(key);
				DataValue<List<string>> polValue = session.SessionData.PolValues[key];
				for (int i = 0; i < command.DataFormatList.Count; i++)
				{
					string str = command.DataFormatList[i];
					// The template is reused for every line, so each field is cleared first to
					// keep the previous pollutant's values from carrying over.
					dataTemplate[str] = string.Empty;
					if (str == PolKeyword)
					{
						// The PolCode field gets the configured BaseCode, or the raw key when no
						// pollutant is configured.
						dataTemplate[str] = ((pollutant == null) ? key : pollutant.BaseCode);
					}
					else if (polValue.ContainsKey(str) && polValue[str].Count > 0)
					{
						dataTemplate[str] = Convert(str, polValue[str][0]);
					}
					else if (str != "Flag")
					{
						// Other fields fall back to the packet-level values, except Flag, which is
						// left empty.
						if (!dataValue.ContainsKey(str) || dataValue[str].Count <= 0)
						{
							continue;
						}
						if (str.Equals(PolId))
						{
							try
							{
								// If the lookup or its BaseCode throws, the raw PolId value is
								// used instead.
								dataTemplate[str] = ConfigManager.GetPollutant(dataValue[str][0]).BaseCode;
							}
							catch (Exception)
							{
								dataTemplate[str] = Convert(str, dataValue[str][0]);
							}
						}
						else
						{
							dataTemplate[str] = Convert(str, dataValue[str][0]);
							if (dataValue[str].Count > 1)
							{
								// Several values are joined, so ["a","b"] becomes "a|b".
								dataTemplate[str] = string.Join("|", dataValue[str].ToArray());
							}
						}
					}
				}
				// Placeholders in DataFormat are filled by the position of the template's values.
				stringBuffer.Push(string.Format(command.DataFormat, dataTemplate.Values.ToArray()));
			}
			foreach (string pol in session.SessionData.ParValues.Keys)
			{
				Pollutant pollutant = null;
				// The parameter group's pollutant comes from the PolId under the same key in
				// PolValues.
				if (session.SessionData.PolValues[pol].ContainsKey(PolId))
				{
					pollutant = ConfigManager.GetPollutant(session.SessionData.PolValues[pol][PolId][0]);
				}
				DataValue<List<string>> parValue = session.SessionData.ParValues[pol];
				foreach (string par in parValue.Keys)
				{
					for (int i = 0; i < command.DataFormatList.Count; i++)
					{
						string str = command.DataFormatList[i];
						dataTemplate[str] = string.Empty;
						// In parameter lines PolId holds the group's pollutant and PolCode holds
						// the parameter name.
						if (str == PolId)
						{
							dataTemplate[str] = ((pollutant == null) ? pol : pollutant.BaseCode);
						}
						else if (str == PolKeyword)
						{
							dataTemplate[str] = par;
						}
						else if (dataValue.ContainsKey(str) && dataValue[str].Count > 0)
						{
							dataTemplate[str] = Convert(str, dataValue[str][0]);
						}
						else
						{
							// Any field not found in the packet-level values takes the parameter's
							// first value.
							dataTemplate[str] = Convert(str, parValue[par][0]);
						}
					}
					stringBuffer.Push(string.Format(command.DataFormat, dataTemplate.Values.ToArray()));
				}
			}
			return stringBuffer;
		}
	}
}
