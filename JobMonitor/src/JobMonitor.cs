/*
 * Polls a set of jobs for their status on a worker thread at a fixed interval, for a UI that binds
 * to change notifications. JobBase holds a job's name, message and completion state and raises
 * PropertyChanged on each set; subclasses supply UpdateStatus. JobMonitor starts its
 * DispatcherTimer when its Jobs collection gains an item and stops it when the collection empties.
 * Each tick copies the list and starts a thread that calls UpdateStatus on every job, passing the
 * UI dispatcher and the status callback. A static lock lets only one poll run at a time across all
 * monitors, and the Querying flag skips ticks while this monitor's poll is running.
 */
using System;
using System.Windows;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Microsoft.Practices.Prism.ViewModel;
using System.Threading;

namespace JobMonitor
{
    public abstract class JobBase : NotificationObject
    {
        /// <summary>
        /// The monitor calls this off the UI thread with false as updateObject. The dispatcher
        /// passed in is the monitor's UIDispatcher field, which stays null unless it is assigned.
        /// </summary>
        public abstract void UpdateStatus(object updateObject, Dispatcher uiDispatcher, Action<string> statusCallback = null);

        /// <summary>
        /// A new job reports Unknown until UpdateStatus sets a state.
        /// </summary>
        private CompletionState _completionState = CompletionState.Unknown;
        public CompletionState CurrentCompletionState
        {
            get
            {
                return _completionState;
            }
            set
            {
                _completionState = value;
                RaisePropertyChanged("CurrentCompletionState");
            }
        }

        public enum CompletionState
        {
            Rendering,
            Error,
            Unknown,
            Finished,
            Uploading,
            Downloading,
            Cancelled,
            Initializing,
            Scheduled,
            Pending
        }

        private string _name = "";
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        private string _message = "";
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
                RaisePropertyChanged("Message");
            }
        }

    }

    public class JobMonitor : NotificationObject
    {
        private ObservableCollection<JobBase> _jobs = new ObservableCollection<JobBase>();
        public ObservableCollection<JobBase> Jobs
        {
            get
            {
                return _jobs;
            }
            set
            {
                // The constructor's CollectionChanged handler stays on the original collection, so
                // a collection assigned here has no handler attached.
                if (_jobs != value)
                {
                    _jobs = value;
                    RaisePropertyChanged("Jobs");
                }
            }
        }

        /// <summary>
        /// The value is in milliseconds and is read only in the constructor, so changing it later
        /// leaves the timer interval as it was.
        /// </summary>
        public double PollInterval { get; set; }
        public Dispatcher UIDispatcher;
        public Action<string> StatusCallback { get; set; }

        protected bool Querying { get; set; }

        private long _lastQueryTime = 0;
        private long _numQueries = 0;

        /// <summary>
        /// Each JobMonitor has its own timer and interval, ticking on the thread that made it.
        /// </summary>
        private DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// This lock is static, so polls from every JobMonitor in the process run one at a time,
        /// and a second monitor's thread waits for the first.
        /// </summary>
        private static readonly object MutEx = new object();

        public JobMonitor(Action<string> statusCallback = null, double pollInterval = 400)
        {
            PollInterval = pollInterval;
            Querying = false;
            StatusCallback = statusCallback;
            // With the default of 400, the timer ticks every 0.4 s.
            timer.Interval = TimeSpan.FromMilliseconds(PollInterval);
            timer.Tick += new EventHandler(UpdateJobs);
            Jobs.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Jobs_CollectionChanged);
        }

        void Jobs_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The first add starts the timer and removing the last job stops it. For example,
            // Clear raises Reset with a count of 0, which stops the timer.
            if (Jobs.Count > 0 && !timer.IsEnabled)
                timer.Start();
            if (Jobs.Count == 0 && timer.IsEnabled)
                timer.Stop();
        }

        public void UpdateJobs(object sender, EventArgs e)
        {
            if (Jobs.Count > 0 && !Querying)
            {
                // Querying is set before the thread starts and cleared in finally, so ticks that
                // arrive during a slow poll are dropped rather than queued.
                Querying = true;
                // The poll thread walks a copy, so jobs added or removed meanwhile never break it.
                var jobs = new System.Collections.Generic.List<JobBase>(Jobs);
                ThreadStart ts = delegate {
                    lock (MutEx)
                    {
                        // An exception from any job ends the loop for the remaining jobs and is
                        // swallowed.
                        try
                        {
                            foreach (JobBase job in jobs)
                            {
                                job.UpdateStatus(false, UIDispatcher, StatusCallback);
                            }
                        } catch { }
                        finally { Querying = false; }
                    }
                };
                // Each poll runs on a new foreground thread.
                new Thread(ts).Start();
            }
        }
    }
}
