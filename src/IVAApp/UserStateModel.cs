/*
 * Holds one user's session state: ports, modes, limits and a tag vocabulary, and raises an added
 * or removed event for each change to those collections. Ports are handed out by reference count
 * through GetPortByName or GetUnassignedPort and returned through ReleasePort, which keeps a spare
 * unreferenced port at the end of the list. Tagset is the vocabulary; removing, renaming or
 * clearing a tag walks every port, mode, channel and trace tag list. The Tags collection and the
 * selected mode's TagsChanged both feed OnTagsChanged, and limits forward their property changes
 * through LimitPropertyChanged.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Mirotix.Platform;
using Mirotix.Platform.Plots;

namespace IVAApp
{
	public class UserStateModel : ObservableObject, IDisposable
	{
		public UserStateModel()
			: this(ConfigurationManager.NewId())
		{
		}

		public UserStateModel(string id)
		{
			Id = id;
			Calibration = new CalibrationModel();

			// These read-only wrappers are views over the private lists, so they show later adds
			// and removes without being rebuilt.
			Ports = new ReadOnlyCollection<PortModel>(m_ports);
			Modes = new ReadOnlyCollection<ModeModel>(m_modes);
			Limits = new ReadOnlyCollection<Limit>(m_limits);
			Tagset = new HashSet<string>();
			Tags = new ObservableCollection<string>();
			// OnTagsChanged tells this collection apart from a selected mode by the sender.
			Tags.CollectionChanged += OnTagsChanged;
		}

		#region IDisposable Members

		/// <summary>
		/// Only modes are disposed; ports and limits are left as they are.
		/// </summary>
		public void Dispose()
		{
			foreach (ModeModel mode in Modes)
			{
				mode.Dispose();
			}
		}

		#endregion

		#region Common

		public string Id
		{
			get;
			private set;
		}

		public CalibrationModel Calibration
		{
			get;
			protected set;
		}

		public StimulusModel Stimulus
		{
			get;
			set;
		}

		#endregion

		#region Ports

		private List<PortModel> m_ports = new List<PortModel>();

		public event EventHandler<EventArgs<PortModel>> PortAdded;
		public event EventHandler<EventArgs<PortModel>> PortRemoved;

		public ReadOnlyCollection<PortModel> Ports { get; private set; }

		public List<string> PortNames
		{
			get
			{
				// Returns a new list, so callers get a copy taken under the lock.
				lock (m_ports)
				{
					return (from p in m_ports select p.Name).ToList();
				}
			}
		}

		/// <summary>
		/// Does not take the lock itself; the getters and ReleasePort call it while already holding
		/// m_ports.
		/// </summary>
		public void AddPort(PortModel port)
		{
			m_ports.Add(port);
			var handler = PortAdded;
			if (handler != null) handler.Invoke(this, new EventArgs<PortModel>(port));
		}

		public void RemovePort(PortModel port)
		{
			m_ports.Remove(port);
			var handler = PortRemoved;
			if (handler != null) handler.Invoke(this, new EventArgs<PortModel>(port));
		}

		/// <summary>
		/// Taking the lock again inside GetPort or AddPort is harmless because Monitor locks are
		/// re-entrant. A new name creates the port and then counts it, so asking for "X" leaves
		/// [..., X(1), Port n] with a fresh spare after it.
		/// </summary>
		public PortModel GetPortByName(string name, bool create = true)
		{
			lock (m_ports)
			{
				var port = Ports.FirstOrDefault(p => p.Name == name);
				if (port == null)
				{
					if (create)
					{
						port = new PortModel(name, this);
						AddPort(port);
					}
					else
					{
						return null;
					}
				}
				return GetPort(port);
			}
		}

		public PortModel GetUnassignedPort()
		{
			lock (m_ports)
			{
				foreach (PortModel port in m_ports)
				{
					if (port.Device == null)
					{
						return GetPort(port);
					}
				}
				// No free port was found, so a new one is created under the next free name.
				return GetPortByName(NextPortName());
			}
		}

		/// <summary>
		/// Counts one more user of the port. If the last port in the list is now referenced,
		/// another port is appended so an unreferenced spare always ends the list. Example: [Port
		/// 1(0)] becomes [Port 1(1), Port 2(0)].
		/// </summary>
		private PortModel GetPort(PortModel port)
		{
			port.ReferenceCount++;

			if (m_ports[m_ports.Count - 1].ReferenceCount > 0)
			{
				AddPort(new PortModel(NextPortName(), this));
			}

			return port;
		}

		public void ReleasePort(PortModel port)
		{
			lock (m_ports)
			{
				if (port.ReferenceCount < 1) throw new InvalidOperationException(string.Format("Port '{0}' has an invalid reference count ({1}).", port.Name, port.ReferenceCount));

				port.ReferenceCount--;

				// Walks back from the end and removes the last port while the port before it is
				// unreferenced. Index 0 and 1 are never removed. Example: releasing Port 2 in
				// [P1(1), P2(1), P3(0)] gives P2(0), then P3 is dropped, leaving [P1(1), P2(0)].
				if (m_ports.Count > 1)
				{
					for (int i = m_ports.Count - 1; i > 1; i--)
					{
						if (m_ports[i - 1].ReferenceCount != 0) break;
						RemovePort(m_ports[i]);
					}
				}
			}
		}

		public PortModel GetPortByDevice(DeviceModel device)
		{
			lock (m_ports)
			{
				return Ports.FirstOrDefault(p => p.Device == device);
			}
		}

		/// <summary>
		/// Starts at Count + 1 and counts upward until the name is unused. Example: with "Port 1"
		/// and "Port 3", it tries "Port 3", then returns "Port 4".
		/// </summary>
		private string NextPortName()
		{
			int index = m_ports.Count + 1;
			string name;
			do
			{
				name = string.Format("Port {0}", index++);
			} while (m_ports.FirstOrDefault(p => p.Name == name) != null);
			return name;
		}

		#endregion

		#region Modes

		private List<ModeModel> m_modes = new List<ModeModel>();

		public event EventHandler<EventArgs<ModeModel>> ModeAdded;
		public event EventHandler<EventArgs<ModeModel>> ModeRemoved;

		public ReadOnlyCollection<ModeModel> Modes { get; private set; }

		private ModeModel m_selectedMode;

		public ModeModel SelectedMode
		{
			get { return m_selectedMode; }
			// Changing the selection stops the old mode and moves the TagsChanged subscription, so
			// only the selected mode reports tag changes here.
			set
			{
				if (m_selectedMode != value)
				{
					if (m_selectedMode != null)
					{
						m_selectedMode.Stop();
						m_selectedMode.TagsChanged -= OnTagsChanged;
					}
					m_selectedMode = value;
					if (m_selectedMode != null)
					{
						m_selectedMode.TagsChanged += OnTagsChanged;
					}
				}
			}
		}

		public void AddMode(ModeModel mode)
		{
			m_modes.Add(mode);
			var handler = ModeAdded;
			if (handler != null) handler.Invoke(this, new EventArgs<ModeModel>(mode));
		}

		public void RemoveMode(ModeModel mode)
		{
			// Unsubscribes before disposing so the mode cannot call back into this model
			// afterwards.
			mode.TagsChanged -= OnTagsChanged;
			mode.Dispose();
			m_modes.Remove(mode);
			var handler = ModeRemoved;
			if (handler != null) handler.Invoke(this, new EventArgs<ModeModel>(mode));
		}

		#endregion

		#region Tags

		public event EventHandler TagsChanged;
		public event EventHandler<TagEventArgs> TagsetTagAdded;
		public event EventHandler<TagEventArgs> TagsetTagRemoved;
		public event EventHandler<TagEventArgs> TagsetCleared;

		public HashSet<string> Tagset { get; private set; }
		public ObservableCollection<string> Tags { get; private set; }

		public void AddTagsetTag(string tag)
		{
			if (!Tagset.Contains(tag))
			{
				Tagset.Add(tag);
				// An index of -1 is passed because tagset events carry no position.
				FireTagEvent(TagsetTagAdded, new TagEventArgs(tag, -1));
			}
		}

		public void RemoveTagsetTag(string tag)
		{
			if (Tagset.Contains(tag))
			{
				// The while loops remove every duplicate, not just the first match.
				foreach (PortModel port in Ports)
				{
					while (port.Tags.Remove(tag)) ;
				}
				foreach (ModeModel mode in Modes)
				{
					foreach (ChannelModel channel in mode.Channels)
					{
						foreach (TraceModel trace in channel.Traces)
						{
							while (trace.Tags.Remove(tag)) ;
						}
						while (channel.Tags.Remove(tag)) ;
					}
					while (mode.Tags.Remove(tag)) ;
				}
				while (Tags.Remove(tag)) ;
				Tagset.Remove(tag);
				FireTagEvent(TagsetTagRemoved, new TagEventArgs(tag, -1));
			}
		}

		public void RenameTagsetTag(string original, string tag)
		{
			// Returning early keeps the later remove-then-add from dropping a tag that is being
			// renamed to itself.
			if (original == tag) return;

			int index;

			foreach (PortModel port in Ports)
			{
				// Each occurrence is replaced at its own index, so the tag keeps its place in the
				// list.
				while ((index = port.Tags.IndexOf(original)) >= 0)
				{
					port.Tags.Remove(original);
					port.Tags.Insert(index, tag);
				}
			}

			foreach (ModeModel mode in Modes)
			{
				foreach (ChannelModel channel in mode.Channels)
				{
					foreach (TraceModel trace in channel.Traces)
					{
						while ((index = trace.Tags.IndexOf(original)) >= 0)
						{
							trace.Tags.Remove(original);
							trace.Tags.Insert(index, tag);
						}
					}
					while ((index = channel.Tags.IndexOf(original)) >= 0)
					{
						channel.Tags.Remove(original);
						channel.Tags.Insert(index, tag);
					}
				}
				while ((index = mode.Tags.IndexOf(original)) >= 0)
				{
					mode.Tags.Remove(original);
					mode.Tags.Insert(index, tag);
				}
			}

			while ((index = Tags.IndexOf(original)) >= 0)
			{
				Tags.Remove(original);
				Tags.Insert(index, tag);
			}

			// By now no list holds the old name, so this only drops it from the set and raises the
			// removed event. AddTagsetTag raises no event if the new name was already known.
			RemoveTagsetTag(original);
			AddTagsetTag(tag);
		}

		public void ClearTagset()
		{
			foreach (PortModel port in Ports)
			{
				port.Tags.Clear();
			}

			foreach (ModeModel mode in Modes)
			{
				foreach (ChannelModel channel in mode.Channels)
				{
					foreach (TraceModel trace in channel.Traces)
					{
						trace.Tags.Clear();
					}
					channel.Tags.Clear();
				}
				mode.Tags.Clear();
			}

			Tags.Clear();
			Tagset.Clear();
			// Shrinks the emptied set's storage.
			Tagset.TrimExcess();
			FireTagEvent(TagsetCleared, new TagEventArgs());
		}

		public const string TagsPropertyName = "Tags";

		private void OnTagsChanged(object sender, EventArgs e)
		{
			if (sender == Tags)
			{
				// Only the model's own collection raises the property change; a mode's tag change
				// is just passed on.
				RaisePropertyChanged(TagsPropertyName);
			}
			var handler = TagsChanged;
			// The original sender is passed on, so listeners can tell which object changed.
			if (handler != null) handler.Invoke(sender, e);
		}

		private void FireTagEvent(EventHandler<TagEventArgs> handler, TagEventArgs e)
		{
			if (handler != null) handler(this, e);
		}

		#endregion

		#region Limits

		public event EventHandler<EventArgs<Limit>> LimitAdded;
		public event EventHandler<EventArgs<Limit>> LimitRemoved;

		public event PropertyChangedEventHandler LimitPropertyChanged;

		public ReadOnlyCollection<Limit> Limits { get; private set; }

		private List<Limit> m_limits = new List<Limit>();

		public void AddLimit(Limit limit)
		{
			m_limits.Add(limit);
			limit.PropertyChanged += OnLimitPropertyChanged;
			var handler = LimitAdded;
			if (handler != null) handler.Invoke(this, new EventArgs<Limit>(limit));
		}

		public void RemoveLimit(Limit limit)
		{
			limit.PropertyChanged -= OnLimitPropertyChanged;
			foreach (ModeModel mode in Modes)
			{
				foreach (ChannelModel channel in mode.Channels)
				{
					foreach (TraceModel tm in channel.Traces)
					{
						// Only the first result for this limit is removed from each trace. A copy
						// of the list without it is assigned back rather than editing the existing
						// collection.
						var result = tm.LimitResults.FirstOrDefault(r => r.Definition == limit);
						if (result != null)
						{
							var list = new List<LimitResult>(tm.LimitResults);
							list.Remove(result);
							tm.LimitResults = list;
						}
					}
				}
			}
			m_limits.Remove(limit);
			var handler = LimitRemoved;
			if (handler != null) handler.Invoke(this, new EventArgs<Limit>(limit));
		}

		private void OnLimitPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var handler = LimitPropertyChanged;
			// The limit itself is the sender, so listeners know which limit changed.
			if (handler != null) handler(sender, new PropertyChangedEventArgs(e.PropertyName));
		}
		#endregion
	}
}
