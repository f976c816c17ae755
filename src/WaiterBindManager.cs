/*
 * Keeps a process-wide map from waiter key to charger number, plus the local waiter, all in static
 * fields. RegisterBindRaw does the work: it prunes entries that share a charger number, evicts
 * whoever holds the incoming charger, then sets or clears the user's entry, and can broadcast each
 * change through the repeater passed to Init. SetBindFromRemote applies a bind from the network
 * without rebroadcasting it and updates the local waiter when the charger matches this station.
 * SetBindFromLocal applies the local choice and broadcasts it, so Init must run before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeZa
{
    class WaiterBindManager
    {
        /// <summary>
        /// Maps a waiter key to a charger number; once MakeExclusiveBind has run, each charger
        /// number appears at most once.
        /// </summary>
        private static Dictionary<string, int> sMapWaiterCharger = new Dictionary<string, int>();
        private static WlaRepeater sRepeater = null;
        /// <summary>
        /// The waiter bound to this station's charger, or null when there is none.
        /// </summary>
        private static string Waiter = null;

        /// <summary>
        /// Returns null if there is no local waiter or the map no longer holds it.
        /// </summary>
        public static Tuple<string, int> GetLocalBind()
        {
            if(Waiter != null && sMapWaiterCharger.ContainsKey(Waiter))
            {
                return new Tuple<string, int>(Waiter, sMapWaiterCharger[Waiter]);
            }
            return null;
        }

        public static List<string> GetRegistered()
        {
            List<string> registered = new List<string>();
            foreach(string key in sMapWaiterCharger.Keys)
            {
                registered.Add(key);
            }
            return registered;
        }

        /// <summary>
        /// Returns the live dictionary itself, not a snapshot like the one GetRegistered builds.
        /// </summary>
        public static Dictionary<string, int> GetBindings()
        {
            return sMapWaiterCharger;
        }

        public static void Init(WlaRepeater repeater)
        {
            sRepeater = repeater;
        }

        /// <summary>
        /// Item1 is the waiter key and Item2 the charger number. A null key frees the charger, and
        /// a value of zero or less unbinds the user. With need_register, each removal is broadcast
        /// as (key, 0) and each set as (key, value).
        /// </summary>
        public static void RegisterBindRaw(Tuple<string, int> bind, bool need_register)
        {
            string user = bind.Item1;
            int charger_value = bind.Item2;

            // Duplicates are pruned first, so the single FirstOrDefault lookup below finds the
            // only holder of the charger.
            MakeExclusiveBind(sMapWaiterCharger);

            if (user == null)
            {
                // FirstOrDefault yields a default pair with a null Key when no entry holds this
                // charger, hence the null check.
                var toRemove = sMapWaiterCharger.FirstOrDefault(item => item.Value == charger_value);
                if(toRemove.Key != null)
                {
                    Log.TraceInfo($"REMOVE KEY FOR PREDEFINED VALUE sMapWaiterCharger.ContainsKey({toRemove.Key}) = {sMapWaiterCharger[toRemove.Key]}");
                    sMapWaiterCharger.Remove(toRemove.Key);
                    if (need_register)
                        sRepeater.BroadcastBind(new Tuple<string, int>(toRemove.Key, 0));
                }
            }
            else
            {
                // The holder is evicted even when it is the same user. Example: map {A:3}, bind
                // (A,3) removes A, broadcasts (A,0), then re-adds A:3 and broadcasts (A,3).
                var toRemove = sMapWaiterCharger.FirstOrDefault(item => item.Value == charger_value);
                if (toRemove.Key != null)
                {
                    Log.TraceInfo($"REMOVE KEY MAY BE NON EXCLUSIVE sMapWaiterCharger.ContainsKey({toRemove.Key}) = {sMapWaiterCharger[toRemove.Key]}");
                    sMapWaiterCharger.Remove(toRemove.Key);
                    if (need_register)
                        sRepeater.BroadcastBind(new Tuple<string, int>(toRemove.Key, 0));
                }

                // A user who moves keeps only the new charger. Example: map {A:2}, bind (A,5)
                // finds no holder of 5 and overwrites A with 5.
                if (charger_value > 0)
                {
                    Log.TraceInfo($"SET sMapWaiterCharger[{user}] = {charger_value}");
                    sMapWaiterCharger[user] = charger_value;
                    if (need_register)
                        sRepeater.BroadcastBind(new Tuple<string, int>(user, charger_value));
                }
                else if(sMapWaiterCharger.ContainsKey(user))
                {
                    // With a non-positive value, a known user is unbound; an unknown user changes
                    // nothing.
                    Log.TraceInfo("REMOVE KEY ZERO VALUE sMapWaiterCharger.ContainsKey(" + user + ")");
                    sMapWaiterCharger.Remove(user);
                    if (need_register)
                        sRepeater.BroadcastBind(new Tuple<string, int>(user, 0));
                }
            }
        }

        /* WLA side method */
        public static void SetBindFromRemote(Tuple<string, int> bind)
        {
            string user = bind.Item1;
            int charger_value = bind.Item2;

            // need_register is false because the bind came from the network and must not be echoed
            // again.
            RegisterBindRaw(bind, false);
            // Example: station number 0 and an incoming unbind (A,0) match here, so Waiter becomes
            // A and is cleared at once.
            if (charger_value == Settings.sGlobalSettings.charger_number)
            {
                Waiter = user;
                Log.TraceInfo("SET Waiter = " + Waiter);
                if (Settings.sGlobalSettings.charger_number == 0)
                {
                    Waiter = null;
                    Log.TraceInfo("RESET Waiter = " + Waiter);
                }
            }
            else if (user == Waiter)
            {
                // The local waiter was bound elsewhere or unbound, so this station loses it.
                Waiter = null;
                Log.TraceInfo("RESET Waiter = " + Waiter);
            }

            Log.TraceInfo("LIST sMapWaiterCharger = " + string.Join("\n", sMapWaiterCharger));
        }

        /* UI side method */
        public static void SetBindFromLocal(string waiter_key)
        {
            // A null key frees this station's charger and leaves Waiter null.
            RegisterBindRaw(new Tuple<string, int>(waiter_key, Settings.sGlobalSettings.charger_number), true);
            if (waiter_key != null)
                Log.TraceInfo("SYNC " + waiter_key + " vs sMapWaiterCharger[" + waiter_key + "] = " + (sMapWaiterCharger.ContainsKey(waiter_key) ? sMapWaiterCharger[waiter_key].ToString() : ""));
            Waiter = waiter_key;
            Log.TraceInfo("SET Waiter = " + Waiter);
            if (Settings.sGlobalSettings.charger_number == 0)
            {
                Waiter = null;
                Log.TraceInfo("RESET Waiter = " + Waiter);
            }

            Log.TraceInfo("LIST sMapWaiterCharger = " + string.Join("\n", sMapWaiterCharger));
        }

        public static bool HasUserBind(string key)
        {
            return sMapWaiterCharger.ContainsKey(key);
        }

        /// <summary>
        /// Keeps the first key met for each charger number in enumeration order and drops later
        /// keys that share it. Keys are collected first because a Dictionary cannot change while it
        /// is enumerated. Example: {A:3, B:3, C:4} becomes {A:3, C:4} when A is enumerated before
        /// B. The same dictionary is mutated and returned.
        /// </summary>
        public static Dictionary<string, int> MakeExclusiveBind(Dictionary<string, int> dict)
        {
            Log.TraceInfo("PRE EXCLUSIVITY dict = $" + string.Join("\n", dict));
            List<string> removeList = new List<string>();
            List<int> acc = new List<int>();
            foreach (var kv in dict)
            {
                if(acc.Contains(kv.Value))
                {
                    removeList.Add(kv.Key);
                }
                else
                {
                    acc.Add(kv.Value);
                }
            }
            foreach (var key in removeList)
            {
                Log.TraceInfo("REMOVE KEY NONEXCLUSIVE dict.ContainsKey(" + key + ")");
                dict.Remove(key);
            }
            Log.TraceInfo("POST EXCLUSIVITY dict = $" + string.Join("\n", dict));
            Log.TraceInfo("LIST sMapWaiterCharger = " + string.Join("\n", sMapWaiterCharger));
            return dict;
        }
    }
}
