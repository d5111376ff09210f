/*
 * Classes that map JSON responses and requests for a device, with the key names set by Newtonsoft
 * attributes. An event log response nests DeviceEventLog, then Result, then a list of
 * DeviceEvent2N, each with its EventParams. A users response nests Users2NDevicePackage, then
 * UsersResult, then its users. UsersCreation2NDevicePackage holds a user list and compares by
 * content, pairing users by Name so that order does not matter.
 */
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using System.Linq;

namespace Servicio_Porteros2N.Model
{
    /// <summary>
    /// One entry of the "events" array; the parameters of the event are nested in Params.
    /// </summary>
    public class DeviceEvent2N
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("tzShift")]
        public int TzShift { get; set; }
        [JsonProperty("utcTime")]
        public int UtcTime { get; set; }
        [JsonProperty("upTime")]
        public int UpTime { get; set; }
        [JsonProperty("event")]
        public string Event { get; set; }
        [JsonProperty("params")]
        public EventParams Params { get; set; }
    }

    public class Result
    {
        [JsonProperty("events")]
        public List<DeviceEvent2N> Events { get; set; }
    }

    /// <summary>
    /// Top-level shape of an event log response: a success flag plus the result holding the events.
    /// </summary>
    public class DeviceEventLog
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("result")]
        public Result Result { get; set; }
    }

    public class EventParams
    {
        [JsonProperty("ap")]
        public int Ap { get; set; }
        [JsonProperty("session")]
        public int Session { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("uid")]
        public string Uid { get; set; }

        [JsonProperty("codigo")]
        public string Codigo { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("valid")]
        public bool Valid { get; set; }
    }

    public class AccessPoint
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("profiles")]
        public string Profiles { get; set; }

    }

    public class UsersResult
    {
        [JsonProperty("series")]
        public string Series { get; set; }

        [JsonProperty("users")]
        public List<User> Users { get; } = new List<User>();
    }

    public class Users2NDevicePackage
    {
        [JsonProperty("success")]
        public bool Success{get; set;}

        [JsonProperty("result")]
        public UsersResult Result { get; set; }
    }

    public class UsersCreation2NDevicePackage
    {
        /// <summary>
        /// Returns false for null, another type or a different user count, and true for two empty
        /// lists, because equal starts true and the loop is then skipped.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool equal = true;

            if (obj is UsersCreation2NDevicePackage p)
            {
                if(p.Users.Count == this.Users.Count)
                {
                    if (this.Users.Count > 0)
                    {
                        // The loop stops at the first user that does not match, because equal
                        // becomes false.
                        for (int i = 0; i < this.Users.Count & equal; i++)
                        {
                            User user = this.Users[i];
                            // Example: this.Users is [A, B] and p.Users is [B, A]. For A,
                            // otherUser starts as B, the names differ, so it moves to A with j now
                            // 2, and A is compared with A.
                            User otherUser = p.Users[0];

                            int j = 1;
                            // The search stops at the first user with the same Name. If none
                            // matches, otherUser is left as the last user and User.Equals decides
                            // on that one.
                            while (otherUser.Name != user.Name && j < this.Users.Count)
                            {
                                otherUser = p.Users[j];
                                j++;
                            }

                            equal = otherUser.Equals(user);
                        }
                    }

                }
                else
                {
                    equal = false;
                }
            }
            else
            {
                equal = false;
            }

            return equal;
        }

        public override int GetHashCode()
        {
            // The users are hashed by content and in any order, as Equals compares them.
            return Users.Aggregate(471895467, (hashCode, user) => hashCode + user.GetHashCode());
        }

        public static bool operator !=(UsersCreation2NDevicePackage p1, UsersCreation2NDevicePackage p2)
        {
            // Negates the == result, so this is true whenever p2 is null, whatever p1 is.
            return !(!(p2 is null) ? p2.Equals(p1) : false);
        }

        public static bool operator ==(UsersCreation2NDevicePackage p1, UsersCreation2NDevicePackage p2)
        {
            // Calls p2.Equals(p1), so the result is false whenever p2 is null, even when p1 is
            // null too.
            return !(p2 is null) ? p2.Equals(p1) : false;
        }

        [JsonProperty("users")]
        public List<User> Users  { get; } = new List<User>();
    }

}
