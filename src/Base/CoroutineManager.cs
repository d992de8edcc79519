/*
 * Runs enumerator-based routines cooperatively: Add queues a routine, and each Update call
 * advances every queued routine one step and drops those that have finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace PELRILOR.Base
{
    public static class CoroutineManager
    {
        private static List<IEnumerator> coroutines = new List<IEnumerator>();
        private static List<IEnumerator> routinesToRemove = new List<IEnumerator>();
		

        public static void Add(IEnumerator routine)
        {
			coroutines.Add (routine);
        }

        /// <summary>
        /// When a routine's current value is itself an enumerator, that child is stepped first and
        /// the parent resumes only once the child ends. Finished routines are removed after the
        /// loop, since changing the list during foreach throws.
        /// </summary>
        public static void Update()
        {
            foreach (IEnumerator routine in coroutines)
            {
                if (routine.Current is IEnumerator)
                {
                    IEnumerator child = (IEnumerator)routine.Current;
					if (!child.MoveNext () && !routine.MoveNext()) {
						routinesToRemove.Add (routine);
					}
                }
                else if (!routine.MoveNext())
                    routinesToRemove.Add(routine);
            }
            
            CleanUp();
        }

        public static IEnumerator Pause(float time)
		{
			var lastTime = Time.systemClock.Now.UtcDateTime;
			var delta = new TimeSpan(0,0,0,0,(int)(time*1000));
			while(delta.TotalMilliseconds>0)
			{
				yield return 0;
				var now = Time.systemClock.Now.UtcDateTime;
				delta -= (now-lastTime);
				lastTime = now;
			}
		}

        private static void CleanUp()
        {
            foreach (IEnumerator routine in routinesToRemove)
                coroutines.Remove(routine);
            routinesToRemove.Clear();
        }
    }
}
