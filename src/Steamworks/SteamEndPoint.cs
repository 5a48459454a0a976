/*
 * Network endpoint that identifies a peer by its Steam networking identity instead of an IP
 * address. Equality and hashing both go through SteamID, so they stay consistent when endpoints
 * are used as keys in hashed collections. LastUsed is mutable state carried alongside the
 * identity.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Halfling.Timing;
using Steamworks;

namespace Garvetix.Steamworks
{
    class SteamEndPoint : EndPoint, IEquatable<SteamEndPoint>
    {
        public SteamNetworkingIdentity SteamID { get; }

        public override AddressFamily AddressFamily => AddressFamily.Unspecified;

        /// <summary>
        /// Only to be used by connection, implementation details may change in future
        /// </summary>
        public Time LastUsed { get; set; }


        public SteamEndPoint (SteamNetworkingIdentity id) => SteamID = id;
        /// <summary>
        /// Wraps a CSteamID in a fresh networking identity.
        /// </summary>
        public SteamEndPoint (CSteamID id)
        {
            SteamNetworkingIdentity tmp = new SteamNetworkingIdentity();
            tmp.SetSteamID(id);
            SteamID = tmp;
        }


        public bool Equals (SteamEndPoint other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return SteamID.Equals(other.SteamID);
        }
        public override bool Equals (object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Requires the exact runtime type, so an instance of a subclass never equals a plain
            // SteamEndPoint.
            if (obj.GetType() != GetType())
                return false;
            return Equals((SteamEndPoint)obj);
        }


        public override int GetHashCode () => SteamID.GetHashCode();
        public override string ToString () => SteamID.ToString();
    }
}
