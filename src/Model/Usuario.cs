/*
 * Maps user records and their access data to JSON fields through Newtonsoft.Json and gives both
 * types value equality, so two records with the same content compare equal. Access compares its
 * cards and its access points' Profiles by position. User compares all five fields and hands
 * Access comparison to Access.Equals. Both == operators go through EqualityComparer.Default, so
 * null operands are handled without a call on null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Servicio_Porteros2N.Model
{
    public class Access
    {
        /// <summary>
        /// Returns true only when obj is an Access with equal cards at each index and, for access
        /// points of the same count, equal Profiles at each index; a different type or null gives
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Access a)
                if (this.Card.Count == a.Card.Count)
                {
                    bool esta = true;
                    int i = 0;
                    // Stops at the first card that differs; two empty card lists skip the loop and
                    // leave esta true.
                    while (i < Card.Count && esta)
                    {
                        esta = this.Card[i] == a.Card[i];
                        i++;
                    }
                    if (esta)
                    {
                        // Access points are compared only when every card matched, and a count
                        // mismatch ends the check before the loop.
                        esta = this.AccessPoints.Count == a.AccessPoints.Count;
                        i = 0;
                        while (i < this.AccessPoints.Count && esta)
                        {
                            esta = this.AccessPoints[i].Profiles == a.AccessPoints[i].Profiles;
                            i++;
                        }
                    }
                    return esta;
                }
                else
                    return false;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // The cards are hashed by content, in order, as Equals compares them.
            return Card.Aggregate(1049835351, (hashCode, card) => hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(card));
        }

        public static bool operator ==(Access left, Access right)
        {
            // EqualityComparer.Default checks for null before calling Equals, so null == null is
            // true and one null operand gives false; writing left == right here would call this
            // operator again.
            return EqualityComparer<Access>.Default.Equals(left, right);
        }

        public static bool operator !=(Access left, Access right)
        {
            return !(left == right);
        }

        [JsonProperty("accessPoints")]
        public List<AccessPoint> AccessPoints { get; } = new List<AccessPoint>();

        [JsonProperty("card")]
        public List<string> Card { get; } = new List<string>();
    }

    public class User
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }

        [JsonProperty("access")]
        public Access Access { get; set; }

        [JsonProperty("timestamp")]
        public int Timestamp { get; set; }

        public override bool Equals(object obj)
        {
            return obj is User u &&
                   Uuid == u.Uuid &&
                   Name == u.Name &&
                   Owner == u.Owner &&
                   EqualityComparer<Access>.Default.Equals(Access, u.Access) &&
                   Timestamp == u.Timestamp;
        }

        public override int GetHashCode()
        {
            // Hashes the same five fields Equals compares; a null string or Access hashes as 0
            // through the default comparer.
            int hashCode = 34554914;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Uuid);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Owner);
            hashCode = hashCode * -1521134295 + EqualityComparer<Access>.Default.GetHashCode(Access);
            hashCode = hashCode * -1521134295 + Timestamp.GetHashCode();
            return hashCode;
        }

        public static bool operator ==(User left, User right)
        {
            return EqualityComparer<User>.Default.Equals(left, right);
        }

        public static bool operator !=(User left, User right)
        {
            return !(left == right);
        }
    }
}
