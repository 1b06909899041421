/*
 * Collects ISavable objects and saves them in batches. AddObject registers each object once, a
 * background task calls Flush about every five seconds, and Flush calls Save on each pending
 * object and then empties the set. The lock is held across all saves, so AddObject waits while a
 * flush runs.
 */
using MapView.Data.Repository.InternalDataModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MapView.Utils
{
    static class SaveDelayed
    {
        static readonly Dictionary<ISavable, int> Actions = new Dictionary<ISavable, int>();
        static readonly object LockObj = new object();
        static int Counter { get; set; }

        public static readonly Task TimerTask = Task.Factory.StartNew(() =>
        {
            while (true)
            {
                Flush();
                // The task never finishes, so waiting on it always times out, which makes this a
                // 5000 ms pause between flushes.
                TimerTask.Wait(5000);
            }
        });

        public static void AddObject(ISavable o)
        {
            if (o == null) return;
            lock(LockObj) 
            {
                if (Actions.ContainsKey(o)) return;
                Actions.Add(o, 0);
            }
        }
        public static void Flush()
        {
            var isInernalMode = AppWideCode.InternalMode;
            lock (LockObj)
            {
                if (Actions == null || Actions.Count <= 0) return;
                foreach (var item in Actions)
                {
                    if (item.Key != null)
                    {
                        try
                        {
                            item.Key.Save();
                        }
                        catch (Exception e)
                        {
                            // A failed Save is logged only in internal mode, and the object is
                            // cleared anyway, so it is not retried.
                            if (AppWideCode.InternalMode)
                            {
                                LogData.Log(Lg.Saving, e);
                            }
                        }
                    }
                }
                Actions.Clear();
            }
        }
    }
}
