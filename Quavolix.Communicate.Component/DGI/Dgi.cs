/*
 * Holds the registration state of one device: its identity strings, the command codes it still has
 * to send, a flag for when none remain, and two pollutant lookups. The constructor starts with
 * registration incomplete and an empty command dictionary, which DgiManager then fills.
 */
using Quavolix.Communicate.Common.Collections;
using Quavolix.Communicate.Config.Entity;
using System.Collections.Generic;

namespace Quavolix.Communicate.Component.DGI
{
	public class Dgi
	{
		/// <summary>
		/// Keys are command codes still awaited from the device; DgiManager removes each one once a
		/// matching session is handled.
		/// </summary>
		private Dictionary<string, bool> _CommandDict;

		private bool _RegistOver;

		private string _MN;

		private string _Version;

		private string _PW;

		/// <summary>
		/// Pollutants indexed by their PolCode.
		/// </summary>
		private DataValue<Pollutant> _PollutanCode;

		/// <summary>
		/// The same pollutants indexed by their BaseCode.
		/// </summary>
		private DataValue<Pollutant> _PollutantBase;

		public Dictionary<string, bool> CommandDict
		{
			get => _CommandDict;
			set => _CommandDict = value;
		}

		public bool RegistOver
		{
			get => _RegistOver;
			set => _RegistOver = value;
		}

		public string MN
		{
			get => _MN;
			set => _MN = value;
		}

		public string Version
		{
			get => _Version;
			set => _Version = value;
		}

		public string PW
		{
			get => _PW;
			set => _PW = value;
		}

		public DataValue<Pollutant> PollutanCode
		{
			get => _PollutanCode;
			set => _PollutanCode = value;
		}

		public DataValue<Pollutant> PollutantBase
		{
			get => _PollutantBase;
			set => _PollutantBase = value;
		}

		public Dgi()
		{
			RegistOver = false;
			CommandDict = new Dictionary<string, bool>();
		}
	}
}
