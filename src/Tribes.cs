/*
 * Serializable containers for tribe data: each record holds an id, a name, the leader's id, its
 * members and pending invite ids, and the store lists all tribes plus online members.
 */
using System;
using System.Collections.Generic;
using Splatform;
using UnityEngine;

namespace VillageCompanion
{
    [Serializable] public sealed class TribeMember { public long id; public string name; }
    [Serializable] public sealed class TribeRecord
    {
        public string id; public string name; public long leader;
        public List<TribeMember> members = new List<TribeMember>();
        public List<long> invites = new List<long>();
    }
    [Serializable] public sealed class TribeStore
    {
        public List<TribeRecord> tribes = new List<TribeRecord>();
        public List<TribeMember> online = new List<TribeMember>();
    }
}
