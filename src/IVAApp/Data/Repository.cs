/*
 * Persists the application's measurement setup as JSON records in a keyed store. A "root" record
 * holds the format version, the ids of the app-state and user-state records, and the list of
 * notification ids. Every other object (user state, app state, port, mode, channel, trace, marker,
 * limit, notification, stimulus) is its own record. Parent records hold only their children's ids.
 * Get methods rebuild object graphs by following those ids, and Put/Remove methods write or delete
 * single records. The user state must be loaded top-down: limits and ports first, then modes. Mode
 * loading pulls in channels, traces and markers, which resolve limits and ports against the user
 * state already built.
 */
using IVAApp.Notifications;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mirotix.Platform;
using Range = Mirotix.Platform.Range;
using MeasurementType = Mirotix.Platform.MeasurementType;
using Mirotix.Platform.Plots;
using Mirotix.Platform.Units;

namespace IVAApp.Data
{
	/// <summary>
	/// Owns the Store it opens and disposes it. The root fields below mirror the "root" record and
	/// are written back by PutRoot whenever one of them changes.
	/// </summary>
	public class Repository : IDisposable
	{
		/// <summary>
		/// Format version written into every root record. Files with a higher version are refused
		/// by GetRoot.
		/// </summary>
		public const int LATEST_VERSION = 3;

		private Store m_store;
		private bool m_disposed;

		/// <summary>
		/// Id of the user-state record named in the root, or null if the root is missing or lacks
		/// it.
		/// </summary>
		private string m_userState;
		private string m_appState;
		/// <summary>
		/// Ids of notification records, in the order they were added. Kept in memory and written
		/// into the root by PutRoot.
		/// </summary>
		private List<string> m_notifications = new List<string>();

		/// <summary>
		/// Creates a repository based upon the indicated JSON file.
		/// </summary>
		/// <param name="fileName">Repository file.</param>
		public Repository(string fileName, bool readOnly)
		{
			// The store is opened before GetRoot runs, because GetRoot reads the root record from
			// it.
			m_store = new Store(fileName, readOnly);
			// UpgradeResult is fixed here; later changes to the root do not recompute it.
			UpgradeResult = GetRoot();
		}

		#region Destructor and IDisposable pattern
		~Repository()
		{
			// Finalizer path passes false, so the managed Store is not touched; only Dispose()
			// releases it.
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		private void Dispose(bool disposing)
		{
			// Guards against disposing the store twice when Dispose is called repeatedly.
			if (m_disposed)
				return;

			if (disposing)
				m_store.Dispose();

			m_disposed = true;
		}
		#endregion

		/// <summary>
		/// Reads the root record and decides whether the file is usable. Version 1 and versions
		/// above LATEST_VERSION return a failed result with one error notification, and none of the
		/// root fields are loaded. Otherwise the ids and notification list are loaded. The result
		/// succeeds only if a user-state id is present. With no root at all, Version stays 0 and
		/// the result fails.
		/// </summary>
		private UpgradeResult GetRoot()
		{
			JObject root;

			if (m_store.TryGet("root", out root))
			{
				// Version keeps the value read here for the repository's lifetime, even after
				// PutRoot writes LATEST_VERSION. GetUserState relies on it to apply version
				// upgrades.
				Version = (int)root["version"];
				if (1 == Version)
				{
					var success = false;
					var upgradeMessages = new Notification[]
						{
							new Notification(NotificationType.Error, "Notification_UnsupportedStateVersion_Title", "Notification_UnsupportedStateVersion_Message")
						};

					return new UpgradeResult(success, upgradeMessages);
				}
				if (Version > LATEST_VERSION)
				{
					var success = false;
					var upgradeMessages = new Notification[]
						{
							new Notification(NotificationType.Error, "Notification_AppUpdateRequired", "Notification_FileRequiresAppUpdate")
							{ SummaryParameters = new string[] { m_store.FileName } }
						};

					return new UpgradeResult(success, upgradeMessages);
				}

				m_appState = (string)root["appState"];
				m_userState = (string)root["state"];

				// The "notifications" key is optional; without it the list stays empty.
				if (null != root["notifications"])
					m_notifications.AddRange(root["notifications"].Select(n => (string)n));
			}

			return new UpgradeResult(!string.IsNullOrEmpty(m_userState));
		}

		/// <summary>
		/// Rewrites the whole root from the in-memory fields and always stamps LATEST_VERSION.
		/// Every change to a root field must be followed by this call to be persisted.
		/// </summary>
		private void PutRoot()
		{
			m_store.Put("root", new JObject(
				new JProperty("version", LATEST_VERSION),
				new JProperty("appState", m_appState),
				new JProperty("state", m_userState),
				new JProperty("notifications", new JArray(m_notifications.Select(n => new JValue(n))))
			));
		}

		public void Clear()
		{
			// Only the notification list is reset in memory; the cached app-state and user-state
			// ids keep their values.
			m_notifications.Clear();
			m_store.Clear();
		}

		public int Version { get; private set; }
		public UpgradeResult UpgradeResult { get; private set; }

		public string UserState
		{ 
			get { return m_userState; } 
			// Writes the root only when the value differs, so setting the same id again causes no
			// store write.
			set 
			{ 
				if (m_userState != value) 
				{
					m_userState = value;
					PutRoot();
				}
			} 
		}

		public string AppState
		{
			get { return m_appState; }
			set
			{
				if (m_appState != value)
				{
					m_appState = value;
					PutRoot();
				}
			}
		}

		/// <summary>
		/// Returns a copy, so callers can iterate it while the repository's own list changes.
		/// </summary>
		public string[] Notifications { get { return m_notifications.ToArray(); } }

		/// <summary>
		/// Rebuilds a user state from its record by loading each referenced child record. Limits
		/// are loaded before modes because GetTrace finds trace limits in userState.Limits. Ports
		/// are loaded before modes because traces pass the user state to ToPort. A missing key
		/// other than "ports" or "stimulus" fails the foreach.
		/// </summary>
		public UserStateModel GetUserState(AppStateModel appState, string id)
		{
			var root = (JObject)m_store.Get(id)["state"];
			UserStateModel userState = new UserStateModel(id);

			foreach (var l in root["limits"])
			{
				string limitId = (string)l;
				Limit limit = GetLimit(limitId);

				// Upgrade for files older than version 3. For Maximum and Point limits Y2 is set
				// equal to Y1, and the limit record is rewritten. For example, Y1 = -10 and Y2 = 0
				// become Y1 = Y2 = -10.
				if (Version < 3)
				{
					if (LimitType.Maximum == limit.Type || LimitType.Point == limit.Type)
					{
						limit.Y2 = limit.Y1;
						PutLimit(limit);
					}
				}

				userState.AddLimit(limit);
			}
			foreach (var t in root["tagset"])
			{
				string tag = (string)t;
				userState.AddTagsetTag(tag);
			}
			foreach (var t in root["tags"])
			{
				string tag = (string)t;
				userState.Tags.Add(tag);
			}

			if (null != root["ports"])
			{
				foreach (var p in root["ports"])
				{
					string portId = (string)p;
					PortModel port;
					// Port ids with no matching record are skipped, not treated as errors.
					if (TryGetPort(portId, userState, out port))
						userState.AddPort(port);
				}
			}

			foreach (var m in root["modes"])
			{
				string modeId = (string)m;
				userState.AddMode(GetMode(appState, userState, modeId));
			}

			if (null != root["stimulus"])
			{
				string stimulusId = (string)root["stimulus"];
				userState.Stimulus = GetStimulus(stimulusId, userState);
			}
			else
			{
				var stimulus = new StimulusModel(userState);
				PutStimulus(stimulus);
				userState.Stimulus = stimulus;
				PutUserState(userState);
			}

			return userState;
		}

		/// <summary>
		/// Stores only the ids of the children; each child's own record must be written separately
		/// through its Put method.
		/// </summary>
		public void PutUserState(UserStateModel state)
		{
			var root = new JObject(
				new JProperty("state", new JObject(
					new JProperty("ports", new JArray(state.Ports.Select(p => new JValue(p.Id)))),
					new JProperty("modes", new JArray(state.Modes.Select(m => new JValue(m.Id)))),
					new JProperty("limits", new JArray(state.Limits.Select(l => new JValue(l.Id)))),
					new JProperty("tagset", new JArray(state.Tagset.Select(t => new JValue(t)))),
					new JProperty("tags", new JArray(state.Tags.Select(t => new JValue(t)))),
					new JProperty("stimulus", state.Stimulus.Id)
				))
			);
			m_store.Put(state.Id, root);
		}

		public void RemoveUserState(UserStateModel state)
		{
			m_store.Remove(state.Id);
		}

		public AppStateModel GetAppState(string id)
		{
			// reportLayout and the three contractor fields are read unconditionally. Every later
			// key is optional, and when absent the model keeps its own default.
			var root = (JObject)m_store.Get(id)["appState"];
			AppStateModel appState = new AppStateModel(id);

			appState.ReportLayout = root["reportLayout"].ToEnum<Orientation>();
			appState.ContractorName = (string)root["contractorName"];
			appState.ContractorDetails = (string)root["contractorDetails"];
			appState.ContractorLogo = (string)root["contractorLogo"];
			
			JToken token = null;

			if (root.TryGetValue("linearPowerUnit", out token))
				appState.LinearPowerUnit = token.ToEnum<Unit>();

			if (root.TryGetValue("distanceUnit", out token))
				appState.DistanceUnit = token.ToEnum<Unit>();

			if (root.TryGetValue("frequencyUnit", out token))
				appState.FrequencyUnit = token.ToEnum<Unit>();

			if (root.TryGetValue("timeUnit", out token))
				appState.TimeUnit = token.ToEnum<Unit>();

			if (root.TryGetValue("pimUnit", out token))
				appState.PIMUnit = token.ToEnum<Unit>();

			if (root.TryGetValue("userMode", out token))
				appState.UserMode = token.ToEnum<UserMode>();

			if (root.TryGetValue("isLightTheme", out token))
				appState.IsLightTheme = (bool)token;

			if (root.TryGetValue("isNavPinned", out token))
				appState.IsNavPinned = (bool)token;

			if (root.TryGetValue("mainWindowInfo", out token))
				appState.MainWindowInfo = DialogInfo.FromJToken(token);

			if (root.TryGetValue("tracesConfigurationDialogInfo", out token))
				appState.TracesConfigurationDialogInfo = DialogInfo.FromJToken(token);

			if (root.TryGetValue("channelsConfigurationDialogInfo", out token))
				appState.ChannelsConfigurationDialogInfo = DialogInfo.FromJToken(token);

			if (root.TryGetValue("markersConfigurationDialogInfo", out token))
				appState.MarkersConfigurationDialogInfo = DialogInfo.FromJToken(token);

			if (root.TryGetValue("traceHoldConfigurationDialogInfo", out token))
				appState.TraceHoldConfigurationDialogInfo = DialogInfo.FromJToken(token);

			if (root.TryGetValue("reportItemEditDialogInfo", out token))
				appState.ReportItemEditDialogInfo = DialogInfo.FromJToken(token);

			// The stored key is "traceLoadSaveDialogInfo" while the property is
			// TraceSaveLoadDialogInfo; the key must stay as written to match existing files.
			if (root.TryGetValue("traceLoadSaveDialogInfo", out token))
				appState.TraceSaveLoadDialogInfo = DialogInfo.FromJToken(token);

			if (root.TryGetValue("lastRunVersion", out token))
				appState.LastRunVersion = (string)token;

			if (root.TryGetValue("beepOnFail", out token))
				appState.BeepOnFail = (bool)token;

			return appState;
		}

		public void PutAppState(AppStateModel state)
		{
			// Writes every app-state field, so a record saved here has all the keys GetAppState
			// treats as optional. Enum values are stored as JSON values and read back with ToEnum.
			var root = new JObject(
				new JProperty("appState", new JObject(
					new JProperty("reportLayout", state.ReportLayout),
					new JProperty("contractorName", state.ContractorName),
					new JProperty("contractorDetails", state.ContractorDetails),
					new JProperty("contractorLogo", state.ContractorLogo),
					new JProperty("linearPowerUnit", state.LinearPowerUnit),
					new JProperty("distanceUnit", state.DistanceUnit),
					new JProperty("frequencyUnit", state.FrequencyUnit),
					new JProperty("timeUnit", state.TimeUnit),
					new JProperty("pimUnit", state.PIMUnit),
					new JProperty("userMode", state.UserMode),
					new JProperty("isLightTheme", state.IsLightTheme),
					new JProperty("isNavPinned", state.IsNavPinned),
					new JProperty("mainWindowInfo", state.MainWindowInfo.ToJObject()),
					new JProperty("tracesConfigurationDialogInfo", state.TracesConfigurationDialogInfo.ToJObject()),
					new JProperty("channelsConfigurationDialogInfo", state.ChannelsConfigurationDialogInfo.ToJObject()),
					new JProperty("markersConfigurationDialogInfo", state.MarkersConfigurationDialogInfo.ToJObject()),
					new JProperty("traceHoldConfigurationDialogInfo", state.TraceHoldConfigurationDialogInfo.ToJObject()),
					new JProperty("reportItemEditDialogInfo", state.ReportItemEditDialogInfo.ToJObject()),
					new JProperty("traceLoadSaveDialogInfo", state.TraceSaveLoadDialogInfo.ToJObject()),
					new JProperty("lastRunVersion", state.LastRunVersion),
					new JProperty("beepOnFail", state.BeepOnFail)
				))
			);
			m_store.Put(state.Id, root);
		}

		public void RemoveAppState(AppStateModel state)
		{
			m_store.Remove(state.Id);
		}

		/// <summary>
		/// Unlike the other Get methods, a missing record yields false and a null port instead of
		/// reaching into a missing record.
		/// </summary>
		public bool TryGetPort(string id, UserStateModel userState, out PortModel port)
		{
			JObject root;
			if (!m_store.TryGet(id, out root))
			{
				port = null;
				return false;
			}

			root = (JObject)root["port"];

			port = new PortModel(id, (string)root["name"], userState);
			foreach (var t in root["tags"])
			{
				string tag = (string)t;
				port.Tags.Add(tag);
			}

			return true;
		}

		public void PutPort(PortModel port, string propertyName = null)
		{
			// Only a null or empty propertyName, or "Tags", causes a write. Any other property
			// name returns without touching the store. The same filtering pattern is used by the
			// other Put methods.
			if (string.IsNullOrEmpty(propertyName) || "Tags" == propertyName)
			{
				var root = new JObject(
					new JProperty("port", new JObject(
						new JProperty("name", port.Name),
						new JProperty("tags", new JArray(port.Tags.Select(t => new JValue(t))))
					))
				);
				m_store.Put(port.Id, root);
			}
		}

		public void RemovePort(PortModel port)
		{
			m_store.Remove(port.Id);
		}

		/// <summary>
		/// Builds the mode, then loads each of its channels through GetChannel, which in turn loads
		/// traces and markers.
		/// </summary>
		public ModeModel GetMode(AppStateModel appState, UserStateModel userState, string id)
		{
			var root = (JObject)m_store.Get(id)["mode"];
			ModeModel mode = new ModeModel(appState, userState, id, (string)root["name"]);

			// "trigger" is the current key. Older records carry a "continuous" flag instead: true
			// maps to AllContinuous and false to AllSingle. With neither key, the model's default trigger
			// stays.
			if (null != root["trigger"])
				mode.Trigger = root["trigger"].ToEnum<Trigger>();
			else if (null != root["continuous"])
				mode.Trigger = (bool)root["continuous"] ? Trigger.AllContinuous : Trigger.AllSingle;

			foreach (var t in root["tags"])
			{
				string tag = (string)t;
				mode.Tags.Add(tag);
			}

			// Channel ids are followed in stored order, so the mode's channel order matches the
			// saved array.
			foreach (var c in root["channels"])
			{
				string channelId = (string)c;
				mode.AddChannel(GetChannel(mode, channelId));
			}

			return mode;
		}

		public void PutMode(ModeModel mode, string propertyName = null)
		{
			if (string.IsNullOrEmpty(propertyName) || "Name" == propertyName || "Trigger" == propertyName || "Tags" == propertyName)
			{
				var root = new JObject(
					new JProperty("mode", new JObject(
						new JProperty("name", mode.Name),
						new JProperty("trigger", mode.Trigger),
						new JProperty("tags", new JArray(mode.Tags.Select(t => new JValue(t)))),
						new JProperty("channels", new JArray(mode.Channels.Select(c => new JValue(c.Id))))
					))
				);
				m_store.Put(mode.Id, root);
			}
		}

		public void RemoveMode(ModeModel mode)
		{
			m_store.Remove(mode.Id);
		}

		public ChannelModel GetChannel(ModeModel mode, string id)
		{
			// "subplots" is optional and defaults to 1 for records written without it.
			var root = (JObject)m_store.Get(id)["channel"];
			ChannelModel channel = new ChannelModel(mode, id,
				new Range((double)root["range_kHz"]["start"], (double)root["range_kHz"]["end"]),
				(int)root["numPoints"],
				null == root["subplots"] ? 1 : (int)root["subplots"] 
			);
			
			foreach (var t in root["tags"])
			{
				string tag = (string)t;
				channel.Tags.Add(tag);
			}

			// One entry per trace, in the same order the traces are added. The loop below indexes
			// traceMaths by trace position, so it relies on channel.Traces keeping that order. An
			// entry is null when the trace has no valid stored trace math.
			List<Tuple<TraceMathOperation, string>> traceMaths = new List<Tuple<TraceMathOperation, string>>();
			foreach (var t in root["traces"])
			{
				string traceId = (string)t;
				Tuple<TraceMathOperation, string> traceMath;
				channel.AddTrace(GetTrace(channel, traceId, out traceMath));
				traceMaths.Add(traceMath);
			}

			// Validate Trace Math operands re-connect markers
			for (int i = 0; i < channel.Traces.Count; i++)
			{
				TraceModel trace = channel.Traces[i];

				if (null != traceMaths[i] && TraceMathOperation.Nop != traceMaths[i].Item1)
				{
					TraceMathOperation operation = traceMaths[i].Item1;
					string operand = traceMaths[i].Item2;

					// The stored operand is a trace id. The trace's own math options are searched
					// for one with the same operation and operand. If none matches, the trace
					// keeps its current TraceMath.
					MathModel traceMathCandidate = trace.TraceMathOptions.FirstOrDefault<MathModel>(m => m.Operation == operation && m.Operand.Id == operand);

					if (null != traceMathCandidate)
						trace.TraceMath = traceMathCandidate;
				}

				foreach(MarkerModel m in trace.Markers)
				{
					// ReferenceID holds the stored id of the referenced marker. It is cleared once
					// the marker is found in any trace of this channel. References to markers
					// outside the channel stay unresolved.
					if (m.ReferenceID != null)
					{
						// Find the Marker which is this thing's references
						foreach(TraceModel t in channel.Traces)
						{
							foreach(MarkerModel candidate in t.Markers)
							{
								if (candidate.Id == m.ReferenceID)
								{
									m.Reference = candidate;
									m.ReferenceID = null;
								}
							}
						}
					}
				}
			}

			return channel;
		}

		public void PutChannel(ChannelModel channel, string propertyName = null)
		{
			// Trace ids are written in the channel's current order; GetChannel restores that
			// order.
			if (string.IsNullOrEmpty(propertyName) || "Range" == propertyName || "NumPoints" == propertyName || "Tags" == propertyName || "Subplots" == propertyName)
			{
				var root = new JObject(
					new JProperty("channel", new JObject(
						new JProperty("range_kHz", new JObject(
							new JProperty("start", channel.Range_kHz.Start),
							new JProperty("end", channel.Range_kHz.End)
						)),
						new JProperty("numPoints", channel.NumPoints),
						new JProperty("subplots", channel.Subplots),
						new JProperty("tags", new JArray(channel.Tags.Select(t => new JValue(t)))),
						new JProperty("traces", new JArray(channel.Traces.Select(t => new JValue(t.Id))))
					))
				);
				m_store.Put(channel.Id, root);
			}
		}

		public void RemoveChannel(ChannelModel channel)
		{
			m_store.Remove(channel.Id);
		}

		/// <summary>
		/// Returns a trace from the store
		/// </summary>
		/// <param name="channel">The provided channel (for some reason the trace needs a reference to it's containing channel... this seems weird to me but it is what it is.)</param>
		/// <param name="id">The id of the trace in the store</param>
		/// <param name="traceMath">The definition of the trace math (serialized as a string).  Need to resolve with Traces and set Traces appropriately.</param>
		public TraceModel GetTrace(ChannelModel channel, string id, out Tuple<TraceMathOperation, string> traceMath)
		{
			// Port names are resolved through the owning user state, so GetTrace needs
			// channel.Mode.UserState to be populated with ports and limits.
			var root = (JObject)m_store.Get(id)["trace"];
			JToken token;

			// NOTE-There are some traces persisted without a group.  Until everything is persisted with a group, set the default to group 0.
			int group = 0;
			if (root.TryGetValue("group", out token))
			{
				group = (int)token;
			}

			TraceModel trace = new TraceModel(channel, id, 
				root["type"].ToEnum<MeasurementType>(), 
				root["format"].ToEnum<Unit>(),
				root["port1"].ToPort(channel.Mode.UserState),
				root["port2"].ToPort(channel.Mode.UserState),
				group
			);

			trace.HighPowerMode = (bool)root["highPowerMode"];
			trace.DTFVelocityFactor = (double)root["dtfVelocityFactor"];

			// Cable loss and cable type are optional keys; when absent, the trace keeps its own
			// defaults.
			if (root.Property("dtfCableLoss_dB_per_m") != null)
			{
				trace.DTFCableLoss_dB_per_m = (double)root["dtfCableLoss_dB_per_m"];
			}

			if (root.Property("cableType") != null)
			{
				trace.CableType = (string)root["cableType"];
			}

			trace.DTFRange_m = (double)root["dtfRange_m"];
			trace.OverrideChannel = (bool)root["overrideChannel"];
			trace.Range_kHz = new Range((double)root["range_kHz"]["start"], (double)root["range_kHz"]["end"]);
			trace.NumPoints = (int)root["numPoints"];

			foreach (var m in root["markers"])
			{
				string markerId = (string)m;
				// Markers come back with only ReferenceID set; GetChannel links them to their
				// reference markers afterwards.
				trace.AddMarker(GetMarker(markerId));
			}

			var limitResults = new List<LimitResult>();
			foreach (var l in root["limits"])
			{
				string limitId = (string)l;
				// First throws if a stored limit id is not among the user state's limits, so
				// limits must be loaded before any trace.
				Limit limit = channel.Mode.UserState.Limits.First(x => { return x.Id == limitId; });
				limitResults.Add(new LimitResult(limit));
			}
			trace.LimitResults = limitResults;
			trace.IsLimitsVisible = (bool)root["isLimitsVisible"];

			foreach (var t in root["tags"])
			{
				string tag = (string)t;
				trace.Tags.Add(tag);
			}

			// Warnings are stored as notification ids and matched against the live notification
			// manager. Ids no longer present are dropped, and any exception during the lookup is
			// written to the console and that id skipped.
			if (null != root["limitWarnings"])
			{
				foreach (var f in root["limitWarnings"])
				{
					string notificationid = (string)f;

					try
					{
						var notification = AppResources.NotificationManager.Notifications.FirstOrDefault(n => n.Id == notificationid);
						if (notification != null)
						{
							trace.LimitWarnings.Add(notification);
						}
					}
					catch (Exception e)
					{
						Console.WriteLine(e);
					}
				}
			}

			// Read out the Trace Math
			string[] names = Enum.GetNames(typeof(TraceMathOperation));
			// The stored operation must be one of the TraceMathOperation names; otherwise, or with
			// no "traceMath" key, the out value is null. GetChannel then leaves that trace's math
			// unchanged.
			if(root["traceMath"] != null && names.Contains(((string)root["traceMath"]["operation"])))
			{
				object traceOperation = Enum.Parse(typeof(TraceMathOperation), (string)root["traceMath"]["operation"]);
				string  traceOperationTarget = (string)root["traceMath"]["operand"];

				traceMath = new Tuple<TraceMathOperation,string>((TraceMathOperation)traceOperation, traceOperationTarget);
			}
			else
			{
				traceMath = null;
			}

			return trace;
		}

		/// <summary>
		/// Any listed property name, or none, rewrites the entire trace record, not just the named
		/// field.
		/// </summary>
		public void PutTrace(TraceModel trace, string propertyName = null)
		{
			if (string.IsNullOrEmpty(propertyName) ||
				"Type" == propertyName ||
				"Format" == propertyName ||
				"Port1" == propertyName || 
				"Port2" == propertyName ||
				"Group" == propertyName ||
				"HighPowerMode" == propertyName ||
				"DTFVelocityFactor" == propertyName ||
				"DTFCableLoss" == propertyName ||
				"CableType" == propertyName ||
				"DTFRange" == propertyName ||
				"OverrideChannel" == propertyName ||
				"Range" == propertyName ||
				"NumPoints" == propertyName ||
				"LimitResults" == propertyName ||
				"IsLimitsVisible" == propertyName ||
				"Tags" == propertyName ||
				"LimitWarnings" == propertyName ||
				"TraceMath" == propertyName
				)
			{
				var root = new JObject(
					new JProperty("trace", new JObject(
						new JProperty("type", trace.Type),
						new JProperty("format", trace.Format),
						new JProperty("port1", null != trace.Port1 ? trace.Port1.Name : ""),
						new JProperty("port2", null != trace.Port2 ? trace.Port2.Name : ""),
						new JProperty("group", trace.Group),
						new JProperty("highPowerMode", trace.HighPowerMode),
						new JProperty("dtfVelocityFactor", trace.DTFVelocityFactor),
						new JProperty("dtfCableLoss_dB_per_m", trace.DTFCableLoss_dB_per_m),
						new JProperty("cableType", trace.CableType),
						new JProperty("dtfRange_m", trace.DTFRange_m),
						new JProperty("overrideChannel", trace.OverrideChannel),
						new JProperty("range_kHz", new JObject(
							new JProperty("start", trace.Range_kHz.Start),
							new JProperty("end", trace.Range_kHz.End)
						)),
						new JProperty("numPoints", trace.NumPoints),
						new JProperty("markers", new JArray(trace.Markers.Select(m => new JValue(m.Id)))),
						new JProperty("limits", new JArray(trace.LimitResults.Select(l => new JValue(l.Definition.Id)))),
						new JProperty("isLimitsVisible", trace.IsLimitsVisible),
						new JProperty("tags", new JArray(trace.Tags.Select(t => new JValue(t)))),
						new JProperty("limitWarnings", new JArray(trace.LimitWarnings.Select(n => new JValue(n.Id)))),
						new JProperty("traceMath", new JObject(
							new JProperty("operation", trace.TraceMath.Operation),
							new JProperty("operand", trace.TraceMath.IsNop ? "" : trace.TraceMath.Operand.Id))
						)
					))
				);
				m_store.Put(trace.Id, root);
			}
		}

		public void RemoveTrace(TraceModel trace)
		{
			m_store.Remove(trace.Id);
		}

		/// <summary>
		/// Accepts both upper-case type strings ("VALUE", "MAX", "MIN", "ABSOLUTE") and enum member
		/// names. Any other string goes to Enum.Parse, which throws on an unknown name.
		/// </summary>
		public MarkerModel GetMarker(string id)
		{
			var root = (JObject)m_store.Get(id)["marker"];
			MarkerModel marker = new MarkerModel(id);

			string type = (string)root["type"];
			switch (type)
			{
				case "VALUE":
					marker.Type = MarkerType.Value;
					break;
				case "MAX":
					marker.Type = MarkerType.Max;
					break;
				case "MIN":
					marker.Type = MarkerType.Min;
					break;
				case "ABSOLUTE":
					marker.Type = MarkerType.Absolute;
					break;
				default:
					marker.Type = (MarkerType)Enum.Parse(typeof(MarkerType), type);
					break;
			}
			// Only the id is kept here; the MarkerModel it names is linked later by GetChannel.
			marker.ReferenceID = (string)root["reference"];
			marker.IsVisible = (bool)root["isVisible"];
			marker.XValue = (double)root["xValue"];
			marker.YValue = (double)root["yValue"];

			return marker;
		}

		public void PutMarker(MarkerModel marker, string propertyName = null)
		{
			if (string.IsNullOrEmpty(propertyName) ||
				"Type" == propertyName ||
				"Reference" == propertyName ||
				"IsVisible" == propertyName ||
				"XValue" == propertyName ||
				"YValue" == propertyName)
			{
				var root = new JObject(
					new JProperty("marker", new JObject(
						new JProperty("type", marker.Type),
						new JProperty("reference", (null == marker.Reference) ? null : marker.Reference.Id),
						new JProperty("isVisible", marker.IsVisible),
						new JProperty("xValue", marker.XValue),
						new JProperty("yValue", marker.YValue)
					))
				);
				m_store.Put(marker.Id, root);
			}
		}

		public void RemoveMarker(MarkerModel marker)
		{
			m_store.Remove(marker.Id);
		}

		/// <summary>
		/// Reads the current x1/x2/y1/y2 keys. It falls back to the older "start"/"end" point
		/// strings parsed by PointD.Parse. The x and y pairs are checked separately. Missing
		/// tolerance, measurement type and units are filled with defaults.
		/// </summary>
		public Limit GetLimit(string id)
		{
			var root = (JObject)m_store.Get(id)["limit"];
			Limit limit = new Limit(id)
			{
				Label = (string)root["label"],
				Ripple = (double)root["ripple"],
				Type = root["type"].ToEnum<LimitType>()
			};
			JToken token;
			if (root.TryGetValue("x1", out token))
			{
				limit.X1 = (double)token;
				// x2 is assumed to be present whenever x1 is; the same holds for y2 below.
				limit.X2 = (double)root["x2"];
			}
			else
			{
				PointD start = PointD.Parse((string)root["start"]);
				PointD end = PointD.Parse((string)root["end"]);

				limit.X1 = start.X;
				limit.X2 = end.X;
			}
			if (root.TryGetValue("y1", out token))
			{
				limit.Y1 = (double)token;
				limit.Y2 = (double)root["y2"];
			}
			else
			{
				PointD start = PointD.Parse((string)root["start"]);
				PointD end = PointD.Parse((string)root["end"]);

				limit.Y1 = start.Y;
				limit.Y2 = end.Y;
			}

			if (root.TryGetValue("tolerance", out token))
			{
				limit.Tolerance = (double)token;
			}
			else
			{
				// Default tolerance is the distance between the two y values, for example Y1 = -10
				// and Y2 = -15 gives 5.
				limit.Tolerance = Math.Abs(limit.Y1 - limit.Y2);
			}

			if (root.TryGetValue("measurementtype", out token))
			{
				limit.MeasurementType = token.ToEnum<MeasurementType>();
			}
			else
			{
				// Records without a measurement type are treated as ReturnLoss, and missing units
				// as dB.
				limit.MeasurementType = MeasurementType.ReturnLoss;
			}

			if (root.TryGetValue("xunit", out token))
			{
				limit.XUnit = token.ToEnum<Unit>();
			}
			else
			{
				limit.XUnit = Unit.dB;
			}

			if (root.TryGetValue("yunit", out token))
			{
				limit.YUnit = token.ToEnum<Unit>();
			}
			else
			{
				limit.YUnit = Unit.dB;
			}

			return limit;
		}

		public void PutLimit(Limit limit, string propertyName = null)
		{
			// Always writes the full record. The coordinates are written as invariant-culture
			// strings, so the decimal separator is '.' whatever the system locale. GetLimit reads
			// them back with a double cast.
			var root = new JObject(
				new JProperty("limit", new JObject(
					new JProperty("label", limit.Label),
					new JProperty("x1", limit.X1.ToString(CultureInfo.InvariantCulture)),
					new JProperty("x2", limit.X2.ToString(CultureInfo.InvariantCulture)),
					new JProperty("y1", limit.Y1.ToString(CultureInfo.InvariantCulture)),
					new JProperty("y2", limit.Y2.ToString(CultureInfo.InvariantCulture)),
					new JProperty("tolerance", limit.Tolerance),
					new JProperty("ripple", limit.Ripple),
					new JProperty("type", limit.Type),
					new JProperty("measurementtype", limit.MeasurementType),
					new JProperty("xunit", limit.XUnit),
					new JProperty("yunit", limit.YUnit)
				))
			);
			m_store.Put(limit.Id, root);
		}

		public void RemoveLimit(Limit limit)
		{
			m_store.Remove(limit.Id);
		}

		public Notification GetNotification(string id)
		{
			var root = (JObject)m_store.Get(id)["notification"];
			// The three parameter arrays become null when their keys are missing or null;
			// isClearable is optional.
			var notification = new Notification(id, (DateTime)root["created"], root["type"].ToEnum<NotificationType>(), (string)root["title"], (string)root["summary"], (string)root["details"])
			{
				TitleParameters = (null == root["titleParameters"]) ? null : root["titleParameters"].Select(i => (string)i).ToArray(),
				SummaryParameters = (null == root["summaryParameters"]) ? null : root["summaryParameters"].Select(i => (string)i).ToArray(),
				DetailsParameters = (null == root["detailsParameters"]) ? null : root["detailsParameters"].Select(i => (string)i).ToArray()
			};

			JToken token = null;
			if (root.TryGetValue("isClearable", out token))
				notification.IsClearable = (bool)token;

			return notification;
		}

		public void PutNotification(Notification notification)
		{
			var root = new JObject(
				new JProperty("notification", new JObject(
					new JProperty("created", notification.Created),
					new JProperty("type", notification.Type),
					new JProperty("title", notification.Title),
					new JProperty("summary", notification.Summary),
					new JProperty("details", notification.Details),
					new JProperty("titleParameters", (notification.TitleParameters != null) ? new JArray(notification.TitleParameters) : null),
					new JProperty("summaryParameters", (notification.SummaryParameters != null) ? new JArray(notification.SummaryParameters) : null),
					new JProperty("detailsParameters", (notification.DetailsParameters != null) ? new JArray(notification.DetailsParameters) : null),
					new JProperty("isClearable", notification.IsClearable)
				))
			);
			m_store.Put(notification.Id, root);
			// The root is rewritten only when the id is new, so re-saving an existing notification
			// does not duplicate it in the list.
			if (!m_notifications.Contains(notification.Id))
			{
				m_notifications.Add(notification.Id);
				PutRoot();
			}
		}

		public void RemoveNotification(Notification notification)
		{
			// The id leaves the root list first, so the root never lists an id whose record has
			// been deleted.
			m_notifications.Remove(notification.Id);
			PutRoot();
			m_store.Remove(notification.Id);
		}

		public void ClearNotifications()
		{
			// Takes a copy of the ids before clearing the list, so the records can still be
			// removed afterwards.
			var notificationIds = Notifications;

			m_notifications.Clear();
			PutRoot();

			foreach (var notificationId in notificationIds)
			{
				m_store.Remove(notificationId);
			}
		}

		public StimulusModel GetStimulus(string id, UserStateModel userState)
		{
			var root = (JObject)m_store.Get(id)["stimulus"];
			var stimulus = new StimulusModel(id, userState);

			// The stimulus port is stored by name and resolved through the user state, so ports
			// must already be loaded.
			stimulus.Port = root["port"].ToPort(userState);
			// Each point is an object with a frequency in kHz and a time in seconds, added in
			// stored order.
			foreach (JObject p in root["points"])
				stimulus.AddPoint(new StimulusModel.Point((double)p["frequency_kHz"], (double)p["time_s"]));

			return stimulus;
		}

		public void PutStimulus(StimulusModel stimulus, string propertyName = null)
		{
			if (string.IsNullOrEmpty(propertyName) || "Port" == propertyName || "Points" == propertyName)
			{
				var root = new JObject(
					new JProperty("stimulus", new JObject(
						new JProperty("port", stimulus.Port.Name),
						new JProperty("points", new JArray(stimulus.Points.Select(p => new JObject(
							new JProperty("frequency_kHz", p.Frequency_kHz),
							new JProperty("time_s", p.Time_s)
						))))
					))
				);
				m_store.Put(stimulus.Id, root);
			}
		}

		public void RemoveStimulus(StimulusModel stimulus)
		{
			m_store.Remove(stimulus.Id);
		}

	}
}
