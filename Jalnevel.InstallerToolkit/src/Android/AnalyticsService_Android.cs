/*
 * Sends Google Analytics screen views and events for Android and attaches custom dimensions kept
 * in a table of values. createTracker must run first: it fills the table and builds the QA and
 * production trackers. setTracker then picks which tracker receives hits, and the setters and send
 * methods hit null until both have run. The setters only store strings, and setCustomValues copies
 * them into each hit as it is built. User-scope values go out with every hit, while hit-scope
 * values go out once and are then cleared.
 */
using System.Collections.Generic;
using Android.Gms.Analytics;
using Android.Gms.Analytics.HitBuilders;
using Xamarin.Forms;

namespace Jalnevel.InstallerToolkit.Android
{
    public class AnalyticsService_Android : IAnalyticsService
    {
        private Tracker _tracker;
        private Tracker _QA_Tracker;
        private Tracker _Production_Tracker;

        /// <summary>
        /// One custom dimension. Its scope decides whether it repeats on every hit or is sent once,
        /// and index is the custom dimension slot passed to SetCustomDimension.
        /// </summary>
        public class Value
        {
            public ValueType dimension;
            public Scope scope;
            public string value;
            public string defaultValue;
            public int index;

            public Value(ValueType dimension, Scope scope, string value, int index)
            {
                this.dimension = dimension;
                this.scope = scope;
                this.value = value;
                this.defaultValue = value;
                this.index = index;
            }
        }

        public enum ValueType
        {
            System_Id,
            System_Name,
            Envoy_SN,
            Array_Id,
            Array_Name,
            Company_Id,
            Video_Name
        }

        public enum Scope
        {
            User,
            Hit
        }

        /// <summary>
        /// Keyed by ValueType so each setter updates exactly one entry; it stays null until
        /// createTracker runs.
        /// </summary>
        private Dictionary<ValueType, Value> values;
        public AnalyticsService_Android()
        {
        }

        public void createTracker()
        {
            values = new Dictionary<ValueType, Value>();
            // User-scope entries start with a value, so they are sent from the first hit on.
            // Hit-scope entries start null and are skipped until a setter fills them.
            values.Add(ValueType.System_Id, new Value(ValueType.System_Id, Scope.User, "0", 2));
            values.Add(ValueType.System_Name, new Value(ValueType.System_Name, Scope.User, "", 5));
            values.Add(ValueType.Envoy_SN, new Value(ValueType.Envoy_SN, Scope.Hit, null, 4));
            values.Add(ValueType.Array_Id, new Value(ValueType.Array_Id, Scope.Hit, null, 6));
            values.Add(ValueType.Array_Name, new Value(ValueType.Array_Name, Scope.Hit, null, 7));
            values.Add(ValueType.Company_Id, new Value(ValueType.Company_Id, Scope.User, "", 8));
            values.Add(ValueType.Video_Name, new Value(ValueType.Video_Name, Scope.User, "", 9));

            _QA_Tracker = GoogleAnalytics.GetInstance(Forms.Context).NewTracker("YOUR_QA_TRACKING_ID");
            _QA_Tracker.EnableExceptionReporting(true);
            _Production_Tracker = GoogleAnalytics.GetInstance(Forms.Context).NewTracker("YOUR_PRODUCTION_TRACKING_ID");
            _Production_Tracker.EnableExceptionReporting(true);

            // Queued hits are dispatched every 10 seconds. setSreen and setEvent also dispatch
            // right after each send, so they do not wait for this period.
            GoogleAnalytics.GetInstance(Forms.Context).SetLocalDispatchPeriod(10);
        }

        /// <summary>
        /// Every environment other than Production, including Bogus and any unlisted value, sends
        /// to the QA tracker.
        /// </summary>
        public void setTracker(Configuration.JalnevelEnvironment server)
        {
            switch (server)
            {
                case Configuration.JalnevelEnvironment.QA:
                    _tracker = _QA_Tracker;
                    break;
                case Configuration.JalnevelEnvironment.Bogus:
                    _tracker = _QA_Tracker;
                    break;
                case Configuration.JalnevelEnvironment.Production:
                    _tracker = _Production_Tracker;
                    break;
                default:
                    _tracker = _QA_Tracker; // Use a good default
                    break;
            }
        }

        /// <summary>
        /// Example: after setEnvoySN("A1"), the next hit carries "A1" at dimension 4 and the entry
        /// is reset to null, so the hit after that omits it. System_Id at dimension 2 is written on
        /// both hits.
        /// </summary>
        public void setCustomValues(HitBuilder hit)
        {
            foreach (KeyValuePair<ValueType, Value> entry in values)
            {
                if (entry.Value.scope == Scope.Hit)
                {
                    if (entry.Value.value != null)
                    {
                        hit.SetCustomDimension(entry.Value.index, entry.Value.value);
                        entry.Value.value = null;
                    }
                }
                else if (entry.Value.scope == Scope.User)
                {
                    hit.SetCustomDimension(entry.Value.index, entry.Value.value);
                }
            }
        }

        /// <summary>
        /// Needs setTracker first. The screen name is set on the tracker itself, so it stays
        /// attached to later hits until it is changed, and this hit is dispatched at once.
        /// </summary>
        public void setSreen(string name)
        {
            _tracker.SetScreenName(name);
            var builder = new global::Android.Gms.Analytics.HitBuilders.ScreenViewBuilder();
            setCustomValues(builder);
            _tracker.Send(builder.Build());
            GoogleAnalytics.GetInstance(Forms.Context).DispatchLocalHits();
        }

        /// <summary>
        /// The label is always set, possibly to null, and the numeric value is added only when
        /// given. Custom dimensions are attached before Build, so hit-scope values are used up by
        /// this event.
        /// </summary>
        public void setEvent(string category, string action, string label = null, long? value = null)
        {
            EventBuilder builder = new EventBuilder(category, action);
            builder.SetLabel(label);
            if (value != null)
            {
                builder.SetValue(value.Value);
            }
            setCustomValues(builder);
            _tracker.Send(builder.Build());
            GoogleAnalytics.GetInstance(Forms.Context).DispatchLocalHits();
        }

        /// <summary>
        /// Each setter only stores the value; it reaches analytics with the next screen view or
        /// event.
        /// </summary>
        public void setSystemId(string systemId)
        {
            values[ValueType.System_Id].value = systemId;
        }

        public void setSystemName(string systemName)
        {
            values[ValueType.System_Name].value = systemName;
        }

        public void setEnvoySN(string envoySN)
        {
            values[ValueType.Envoy_SN].value = envoySN;
        }

        public void setArrayId(string arrayId)
        {
            values[ValueType.Array_Id].value = arrayId;
        }

        public void setArrayName(string arrayName)
        {
            values[ValueType.Array_Name].value = arrayName;
        }

        public void setCompanyId(string companyId)
        {
            values[ValueType.Company_Id].value = companyId;
        }

        public void setVideoName(string videoName)
        {
            values[ValueType.Video_Name].value = videoName;
        }

        public void setUserId(string userId)
        {
        }
    }
}
