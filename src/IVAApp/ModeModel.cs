/*
 * Keeps a list of channels, builds measurement sources from their traces and runs those sources on
 * a background task. Any change to channels, trigger or selected trace goes through
 * OnUpdateSources: it pauses the run, rebuilds m_sources in UpdateSources, recomputes CanStart and
 * starts again if the mode is paused. Start takes the startable sources and schedules them so that
 * no two running sources share a group or a port. Idle ports are put into load mode, and
 * continuous triggers requeue sources as they finish. A state machine guarded by m_lock
 * coordinates Start, Pause, Stop and Restart; Pause and Stop cancel the run's token and await its
 * task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using Gardezo.IVACore;
using Mirotix.Platform;

namespace IVAApp
{
	[Preserve(AllMembers = true)]
	public class ModeModel : ObservableObject, IChannelParent, INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Gets a fresh id from ConfigurationManager.NewId and delegates to the full constructor.
		/// </summary>
		public ModeModel(AppStateModel appState, UserStateModel userState, string name) 
			: this(appState, userState, ConfigurationManager.NewId(), name)
		{
		}

		public ModeModel(AppStateModel appState, UserStateModel userState, string id, string name)
		{
			AppState = appState;
			UserState = userState;
			Id = id;
			Name = name;
			Tags = new System.Collections.ObjectModel.ObservableCollection<string>();
			Tags.CollectionChanged += OnTagsChanged;
			// A read-only view over m_channels, so AddChannel and RemoveChannel are the only way
			// to change it and they keep event wiring in step.
			Channels = new System.Collections.ObjectModel.ReadOnlyCollection<ChannelModel>(m_channels);
		}

		public void Dispose()
		{
			foreach (var channel in Channels)
			{
				channel.Dispose();
			}
			foreach (var source in m_sources)
			{
				source.Dispose();
			}
		}

		public string Id { get; private set; }
		/// <summary>
		/// Start moves Stopped or Paused to Running; Pause and Stop move Running to Pausing or
		/// Stopping, and the run task ends in Paused or Stopped. Running stays true while Paused.
		/// </summary>
		private enum ModeState { Stopped, Running, Pausing, Paused, Stopping }

		private ModeState m_state;
		private List<Sources.Source> m_sources = new List<Sources.Source>();
		private object m_lock = new object();
		private CancellationTokenSource m_cts;
		/// <summary>
		/// Unstarted placeholder: Pause and Stop await it only in Running, Pausing or Stopping,
		/// which exist only after Start has replaced it.
		/// </summary>
		private Task m_startTask = new Task(() => {});
		/// <summary>
		/// True while a rebuild is pending; further update requests are dropped and Start defers to
		/// the rebuild.
		/// </summary>
		private bool m_updatingSources;

		public const string TagsPropertyName = "Tags";
		public System.Collections.ObjectModel.ObservableCollection<string> Tags { get; private set; }

		private List<ChannelModel> m_channels = new List<ChannelModel>();
		public System.Collections.ObjectModel.ReadOnlyCollection<ChannelModel> Channels { get; private set; }

		public event EventHandler<Mirotix.Platform.EventArgs<ChannelModel>> ChannelAdded;

		public void AddChannel(ChannelModel item)
		{
			item.Index = m_channels.Count;
			m_channels.Add(item);
			item.TagsChanged += OnTagsChanged;
			item.UpdateSources += OnUpdateSources;
			// A new channel triggers a rebuild so its traces get sources.
			OnUpdateSources(this, System.EventArgs.Empty);
			if (ChannelAdded != null) ChannelAdded(this, new Mirotix.Platform.EventArgs<ChannelModel>(item));
		}

		public event EventHandler<Mirotix.Platform.EventArgs<ChannelModel>> ChannelRemoved;

		public void RemoveChannel(int index)
		{
			var m = m_channels[index];
			m_channels.RemoveAt(index);
			m.TagsChanged -= OnTagsChanged;
			m.UpdateSources -= OnUpdateSources;
			// The channel is disposed before ChannelRemoved fires, so handlers receive a disposed
			// channel.
			m.Dispose();
			OnUpdateSources(this, System.EventArgs.Empty);
			if (ChannelRemoved != null) ChannelRemoved(this, new Mirotix.Platform.EventArgs<ChannelModel>(m));
		}

		public const string GroupsPropertyName = "Groups";
		/// <summary>
		/// Usage count per group index; GetGroup keeps one unused slot at the end so a fresh group
		/// can be offered.
		/// </summary>
		private List<int> m_groups = new List<int>();

		public List<string> Groups
		{
			get
			{
				lock (m_groups)
				{
					// Counts [2,0] give ["Group 1","Group 2"].
					return Enumerable.Range(1, m_groups.Count).Select(i => "Group " + i).ToList();
				}
			}
		}

		public void GetGroup(int group)
		{
			lock (m_groups)
			{
				var changed = false;
				// From [1,0], GetGroup(2) pads to [1,0,0], increments to [1,0,1], then appends a
				// slot: [1,0,1,0].
				for (var i=m_groups.Count; i<=group; i++)
				{
					m_groups.Add(0);
					changed = true;
				}
				m_groups[group]++;
				if (m_groups[m_groups.Count-1] > 0)
				{
					m_groups.Add(0);
					changed = true;
				}
				if (changed) RaisePropertyChanged(GroupsPropertyName);
			}
		}

		public void ReleaseGroup(int group)
		{
			lock (m_groups)
			{
				m_groups[group]--;
				if (m_groups.Count > 1)
				{
					var changed = false;
					// Trims trailing slots while the one before is unused, never below two
					// entries. From [1,0,1,0], ReleaseGroup(2) gives [1,0,0,0], then [1,0].
					for (var i=m_groups.Count-1; i>1 && m_groups[i-1]==0; i--)
					{
						m_groups.RemoveAt(i);
						changed = true;
					}
					if (changed) RaisePropertyChanged(GroupsPropertyName);
				}
			}
		}

		public AppStateModel AppState { get; private set; }
		public UserStateModel UserState { get; private set; }

		public event EventHandler TagsChanged;

		public const string NamePropertyName = "Name";
		private string m_name;

		public string Name
		{
			get { return m_name; }
			set { Set(NamePropertyName, ref m_name, value); }
		}

		public const string RunningPropertyName = "Running";
		private bool m_running;

		public bool Running
		{
			get { return m_running; }
			private set { Set(RunningPropertyName, ref m_running, value); }
		}

		public const string TriggerPropertyName = "Trigger";
		private Trigger m_trigger;

		public Trigger Trigger
		{
			get { return m_trigger; }
			set
			{
				// Set returns true only when the value changed; a new trigger rebuilds sources
				// because the Selected triggers use only the selected trace.
				if (Set(TriggerPropertyName, ref m_trigger, value))
				{
					OnUpdateSources(this, EventArgs.Empty);
				}
			}
		}

		public bool IsContinuous
		{
			get { return Trigger == Trigger.AllContinuous || Trigger == Trigger.SelectedContinuous; }
		}

		private TraceModel m_selectedTrace;

		public TraceModel SelectedTrace
		{
			get { return m_selectedTrace; }
			set
			{
				// Raises no property change; it rebuilds only when a Selected trigger is active.
				m_selectedTrace = value;
				if (Trigger == Trigger.SelectedContinuous || Trigger == Trigger.SelectedSingle)
				{
					OnUpdateSources(this, EventArgs.Empty);
				}
			}
		}

		public const string CanStartPropertyName = "CanStart";
		private bool m_canStart;

		public bool CanStart
		{
			get { return m_canStart; }
			private set { Set(CanStartPropertyName, ref m_canStart, value); }
		}

		public const string MessagePropertyName = "Message";
		private string m_message;

		public string Message
		{
			get { return m_message; }
			private set { Set(MessagePropertyName, ref m_message, value); }
		}

		public void Start()
		{
			List<Sources.Source> queuedSources;
			lock (m_lock)
			{
				// A start while a stop or pause is still ending is dropped; a pause starts again once it has ended.
				if (m_state != ModeState.Stopped && m_state != ModeState.Paused) return;
				// A start while the sources are rebuilt waits for them: OnUpdateSources starts a paused mode.
				if (m_updatingSources)
				{
					m_state = ModeState.Paused;
					Running = true;
					return;
				}
				// A source whose CanStart changes after this point still follows this snapshot.
				queuedSources = m_sources.Where(s => s.CanStart).ToList();
				m_state = ModeState.Running;
				Running = true;
				foreach(var source in queuedSources)
				{
					source.Clear();
				}
				// A new token each run; Pause, Stop and a faulted source cancel it.
				m_cts = new CancellationTokenSource();
			}
			m_startTask = Task.Run(async () =>
			{
				var continuous = IsContinuous;
				var groupCount = queuedSources.Select(s => s.Group).GroupBy(g => g).ToDictionary(g => g.Key, g => g.Count());
				var portCount = queuedSources.SelectMany(s => s.Ports).GroupBy(p => p).ToDictionary(g => g.Key, g => g.Count());
				// A source may run continuously only if it is alone in its group and no other
				// source uses any of its ports. Two sources sharing a port each run single-shot
				// and, under a continuous trigger, take turns through the queue.
				var continuousSource = queuedSources.ToDictionary(s => s, s => groupCount[s.Group] == 1 && s.Ports.All(p => portCount[p] == 1));
				if (queuedSources.Any(s => s is Sources.TransometerSource))
				{
					// Transmission sources need synced devices: drift compensation is off during
					// the sync and on again after it. The message is cleared even if the sync
					// throws or is cancelled; a failed sync is reported and ends the run as a
					// faulted source does, and a cancelled one ends it as a pause or stop.
					if (!AbstractTransometer.Synced)
					{
						Message = Strings.T("Syncing");
						try
						{
							await AbstractTransometer.SetDriftCompensation(false, null, false);
							await AbstractTransometer.SyncAsync(AppResources.DeviceManager.ConnectedDevices, m_cts.Token, 10);
							await AbstractTransometer.SetDriftCompensation(true, AppResources.DeviceManager.ConnectedDevices, true);
						} 
						catch (Exception ex)
						{
							if (!m_cts.IsCancellationRequested) AppResources.NotificationManager.AddSystemExceptonNotification(ex, false);
							m_cts.Cancel();
						}
						finally
						{
							Message = null;
						}
					}
					// An expiry during the run calls Restart, which pauses and starts again,
					// passing through the sync check anew.
					AbstractTransometer.SyncExpired += OnSyncExpired;
				}
				var runningSources = new Dictionary<Sources.Source, Task>();
				while (queuedSources.Count > 0 && !m_cts.IsCancellationRequested)
				{
					var groups = new HashSet<int>(runningSources.Select(p => p.Key.Group));
					var ports = new HashSet<PortModel>(runningSources.SelectMany(p => p.Key.Ports));
					var start = new List<Sources.Source>();
					foreach (var source in queuedSources)
					{
						// groups.Add runs first, so a source held back by a port overlap still
						// reserves its group, and UnionWith reserves its ports. Queue order is
						// therefore priority: with A (group 1, port P), B (group 2, port P) and C
						// (group 2, port Q), only A starts; B waits for P, and C waits behind B
						// for group 2.
						if (groups.Add(source.Group) && !ports.Overlaps(source.Ports))
						{
							start.Add(source);
						}
						ports.UnionWith(source.Ports);
					}
					// Ports no running or starting source uses are put into load mode; a failure
					// is reported per port and does not end the run.
					Parallel.ForEach(
						UserState.Ports.Except(runningSources.Keys.Concat(start).SelectMany(s => s.Ports)), 
						port =>
						{
							var iva = port.IVA;
							if (iva != null) 
							{
								try { iva.StartMeasurement(MeasurementMode.Load); }
								catch (Exception ex) { AppResources.NotificationManager.AddSystemExceptonNotification(ex, false); }
							}
						});
					foreach (var source in start)
					{
						queuedSources.Remove(source);
						// The continuation runs only on a fault: it cancels the whole run and
						// reports each inner exception.
						runningSources[source] = source.StartAsync(continuous && continuousSource[source], m_cts.Token).ContinueWith(t =>
						{
							m_cts.Cancel();
							t.Exception.Handle(ex =>
							{
								AppResources.NotificationManager.AddSystemExceptonNotification(ex, false);
								return true;
							});
						}, TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);
					}
					try
					{
						// Resumes once any source ends. Finished sources are dropped and, if
						// continuous, rejoin the end of the queue. The loop ends when the queue
						// empties or the token is cancelled.
						await Task.WhenAny(runningSources.Values);
					}
					catch
					{
					}
					foreach (var source in runningSources.Where(p => p.Value.IsCompleted).Select(p => p.Key).ToList())
					{
						runningSources.Remove(source);
						if (continuous)
						{
							queuedSources.Add(source);
						}
					}
				}
				AbstractTransometer.SyncExpired -= OnSyncExpired;
				try 
				{
					await Task.WhenAll(runningSources.Values);
				}
				catch
				{
				}
				// Each port is told to stop once every remaining source has finished.
				Parallel.ForEach(
					UserState.Ports, 
					port =>
					{
						var iva = port.IVA;
						if (iva != null)
						{
							try { iva.StopMeasurement(); }
							catch (Exception ex) { AppResources.NotificationManager.AddSystemExceptonNotification(ex, false); }
						}
					});
				lock (m_lock)
				{
					// A pause settles in Paused with Running still true. Anything else, including
					// a run that ended on its own or by a fault, settles in Stopped.
					if (m_state == ModeState.Pausing)
					{
						m_state = ModeState.Paused;
					}
					else
					{
						m_state = ModeState.Stopped;
						Running = false;
					}
				}
			});
		}

		/// <summary>
		/// Cancels a running run and waits for it to end; a pause or stop already ending is simply
		/// awaited, and other states return at once.
		/// </summary>
		private async Task Pause()
		{
			lock (m_lock)
			{
				switch (m_state)
				{
					case ModeState.Running:
						m_state = ModeState.Pausing;
						m_cts.Cancel();
						break;

					case ModeState.Pausing:
					case ModeState.Stopping:
						break;

					default:
						return;
				}
			}
			await m_startTask;
		}

		public async Task Stop()
		{
			lock (m_lock)
			{
				switch (m_state)
				{
					case ModeState.Running:
						m_state = ModeState.Stopping;
						m_cts.Cancel();
						break;

					case ModeState.Pausing:
						// Turns an ending pause into a stop, so the run task settles in Stopped.
						m_state = ModeState.Stopping;
						break;

					// A paused mode has no run task, so it stops directly.
					case ModeState.Paused:
						m_state = ModeState.Stopped;
						Running = false;
						return;

					case ModeState.Stopping:
						break;

					default:
						return;
				}
			}
			await m_startTask;
		}

		private void OnSyncExpired(object sender, EventArgs e)
		{
			Restart();
		}

		/// <summary>
		/// Acts only from Running. After the pause it starts again only if the mode is still Paused
		/// and not stopped meanwhile.
		/// </summary>
		private async Task Restart()
		{
			lock (m_lock)
			{
				if (m_state != ModeState.Running) return;
			}
			await Pause();
			lock (m_lock)
			{
				if (m_state == ModeState.Paused) Start();
			}
		}

		private void UpdateCanStart()
		{
			var canStart = false;
			foreach (var source in m_sources)
			{
				if (source.CanStart)
				{
					canStart = true;
					break;
				}
			}
			CanStart = canStart;
			// With no startable source left, the mode is stopped.
			if (!canStart) Stop();
		}

		private void OnUpdateSources(object sender, EventArgs e)
		{
			lock (m_lock)
			{
				if (m_updatingSources) return;
				m_updatingSources = true;
				// The rebuild waits for the run to pause, so sources are never replaced while
				// running.
				Pause().ContinueWith(t =>
				{
					lock (m_lock)
					{
						// Cleared before the channels are read: a request made during this rebuild,
						// such as a trace still being added, waits for the lock and runs another.
						m_updatingSources = false;
						UpdateSources();
						UpdateCanStart();
						if (m_state == ModeState.Paused) Start();
					}
				});
			}
		}

		private void UpdateSources()
		{
			var oldSources = new List<Sources.Source>(m_sources);
			var newSources = new List<Sources.Source>();
			// Every existing source is bracketed by BeginUpdate and EndUpdate around the
			// reattachment.
			foreach (var oldSource in oldSources) oldSource.BeginUpdate();
			var traces = new List<TraceModel>();
			if ((Trigger == Trigger.SelectedContinuous || Trigger == Trigger.SelectedSingle) && SelectedTrace != null)
			{
				traces.Add(SelectedTrace);
			}
			else
			{
				foreach (var channel in m_channels)
				{
					foreach (var trace in channel.Traces)
					{
						traces.Add(trace);
					}
				}
			}
			foreach (var trace in traces)
			{
				Sources.Source source = null;
				foreach (var oldSource in oldSources)
				{
					// An existing source is reused when it accepts the trace. A source that
					// accepts several traces appears once in newSources.
					if (oldSource.TryAttach(trace))
					{
						source = oldSource;
						break;
					}
				}
				if (source == null)
				{
					source = CreateSource(trace);
					if (source != null)
					{
						source.CanStartChanged += OnSourceCanStartChanged;
						oldSources.Add(source);
						// A trace changed on another thread since the source was made from it, such as
						// one still being added, is left to the rebuild its change asks for: the source
						// is ended and disposed with the unused ones, not kept without its port.
						if (!source.TryAttach(trace)) source = null;
					}
				}
				if (source == null)
				{
					// A trace with no source is detached.
					trace.Detach();
				}
				else if (!newSources.Contains(source))
				{
					newSources.Add(source);
				}
			}
			// Set first: a source losing its ports here tells UpdateCanStart, which must read the new
			// sources, or it stops a mode that is paused for this rebuild.
			m_sources = newSources;
			foreach (var oldSource in oldSources)
			{
				oldSource.EndUpdate();
				if (!newSources.Contains(oldSource)) oldSource.Dispose();
			}
		}

		private Sources.Source CreateSource(TraceModel trace)
		{
			switch (trace.Type)
			{
				case MeasurementType.DTF:
				case MeasurementType.CableLoss:
				case MeasurementType.ReturnLoss:
					return new Sources.ReflectometerSource(trace);

				case MeasurementType.Spectrum:
					return new Sources.SpectrometerSource(trace);

				case MeasurementType.Transmission:
					// A transmission trace needs two distinct ports; otherwise no source is made
					// and the trace is detached. Unknown types throw.
					if (trace.Port1 == null || trace.Port2 == null || trace.Port1 == trace.Port2) return null;
					return new Sources.TransometerSource(trace);

				default:
					throw new Exception(string.Format("Unsupported measurement type: {0}", trace.Type));
			}
		}

		private void OnSourceCanStartChanged(object sender, EventArgs e)
		{
			lock (m_lock)
			{
				// Recomputes only when the sender's flag disagrees with the current CanStart.
				if (((Sources.Source) sender).CanStart != CanStart)
				{
					UpdateCanStart();
				}
			}
		}

		private void OnTagsChanged(object sender, EventArgs e)
		{
			// Only the mode's own Tags collection raises the Tags property; channel tag changes
			// are just forwarded through TagsChanged.
			if (sender == Tags) RaisePropertyChanged(TagsPropertyName);
			if (TagsChanged != null) TagsChanged(sender, e);
		}
	}
}
