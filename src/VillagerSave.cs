/*
 * VillagerSave is a plain record of a villager's state. VillagerSaveCodec turns it into versioned
 * binary wrapped in Base64, and back again. Decode reads fields in exactly the order Encode writes
 * them. It checks every count against a bound, requires finite vectors, and keeps item indices
 * unique and below ItemCount. Any violation throws, so a caller gets either a complete record or
 * an exception. Any change to field order has to be made in both methods, with Version changed to
 * match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VillageCompanion
{
    public sealed class VillagerSave
    {
        public string Name = "";
        public string Mode = "guard";
        public Vector3 Home;
        public bool Collect;
        public long FollowPlayer;
        public int Direction = 1;
        public int Waypoint;
        /// <summary>
        /// The item total that bounds every saved index: Equipped, Starters, Cargo keys and
        /// ManualWeapon.
        /// </summary>
        public int ItemCount;
        public int ManualWeapon = -1;
        public bool ManualWeaponControl;
        public float BrushRadius = 4f;
        public readonly List<Vector3> Route = new List<Vector3>();
        public readonly List<Vector3> Area = new List<Vector3>();
        public readonly List<int> Equipped = new List<int>();
        public readonly List<int> Starters = new List<int>();
        public readonly Dictionary<int, int> Cargo = new Dictionary<int, int>();
        /// <summary>
        /// An opaque blob that the codec stores with a length prefix and never inspects.
        /// </summary>
        public byte[] Inventory = new byte[0];
    }

    public static class VillagerSaveCodec
    {
        /// <summary>
        /// Decode rejects any other version number outright.
        /// </summary>
        private const int Version = 1;
        /// <summary>
        /// A 1 MiB cap that applies to the whole encoded payload and, separately, to the inventory
        /// blob.
        /// </summary>
        private const int MaxBytes = 1024 * 1024;

        private static void Vector(BinaryWriter writer, Vector3 point)
        {
            writer.Write(point.x); writer.Write(point.y); writer.Write(point.z);
        }

        private static Vector3 Vector(BinaryReader reader)
        {
            Vector3 point = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // NaN or infinite coordinates are rejected instead of being passed on as positions.
            if (float.IsNaN(point.x) || float.IsInfinity(point.x) ||
                float.IsNaN(point.y) || float.IsInfinity(point.y) ||
                float.IsNaN(point.z) || float.IsInfinity(point.z))
                throw new InvalidDataException("Invalid villager position.");
            return point;
        }

        /// <summary>
        /// Negative or oversized counts throw before any list is filled.
        /// </summary>
        private static int Count(BinaryReader reader, int max)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > max) throw new InvalidDataException("Invalid villager save length.");
            return count;
        }

        private static void Points(BinaryWriter writer, List<Vector3> points)
        {
            writer.Write(points.Count);
            foreach (Vector3 point in points) Vector(writer, point);
        }

        private static void Points(BinaryReader reader, List<Vector3> points, int max)
        {
            int count = Count(reader, max);
            for (int i = 0; i < count; i++) points.Add(Vector(reader));
        }

        private static void Indices(BinaryWriter writer, List<int> values)
        {
            writer.Write(values.Count);
            foreach (int value in values) writer.Write(value);
        }

        /// <summary>
        /// The count is capped at itemCount, and each value must be unique and within 0 to
        /// itemCount-1. With itemCount 3, [0, 2] passes, while [2, 2] and [3] both throw.
        /// </summary>
        private static void Indices(BinaryReader reader, List<int> values, int itemCount)
        {
            int count = Count(reader, itemCount);
            for (int i = 0; i < count; i++)
            {
                int value = reader.ReadInt32();
                if (value < 0 || value >= itemCount || values.Contains(value))
                    throw new InvalidDataException("Invalid villager item index.");
                values.Add(value);
            }
        }

        public static string Encode(VillagerSave save)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Version);
                // Strings are written with BinaryWriter's length prefix, which ReadString expects.
                writer.Write(save.Name); writer.Write(save.Mode); Vector(writer, save.Home);
                writer.Write(save.Collect); writer.Write(save.FollowPlayer);
                writer.Write(save.Waypoint); writer.Write(save.Direction);
                Points(writer, save.Route);
                writer.Write(save.BrushRadius); Points(writer, save.Area);
                writer.Write(save.ManualWeaponControl); writer.Write(save.ManualWeapon);
                writer.Write(save.ItemCount);
                // The length is written before the bytes so Decode knows how many to read.
                writer.Write(save.Inventory.Length); writer.Write(save.Inventory);
                Indices(writer, save.Equipped); Indices(writer, save.Starters);
                writer.Write(save.Cargo.Count);
                foreach (KeyValuePair<int,int> cargo in save.Cargo)
                { writer.Write(cargo.Key); writer.Write(cargo.Value); }
                writer.Flush();
                // The size is checked only after everything is written, so an oversized save fails
                // here instead of producing a string Decode would refuse.
                if (stream.Length > MaxBytes) throw new InvalidDataException("Villager save is too large.");
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static VillagerSave Decode(string encoded)
        {
            // Base64 needs four characters per three bytes, so a full 1 MiB payload is 1,398,104
            // characters. It passes this 2 MiB-character pre-check, which runs before any
            // decoding.
            if (encoded == null || encoded.Length > MaxBytes * 2) throw new InvalidDataException("Villager save is too large.");
            byte[] raw = Convert.FromBase64String(encoded);
            if (raw.Length > MaxBytes) throw new InvalidDataException("Villager save is too large.");
            using (MemoryStream stream = new MemoryStream(raw))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (reader.ReadInt32() != Version) throw new InvalidDataException("Unsupported villager save version.");
                VillagerSave save = new VillagerSave();
                save.Name = reader.ReadString(); save.Mode = reader.ReadString();
                save.Home = Vector(reader); save.Collect = reader.ReadBoolean();
                save.FollowPlayer = reader.ReadInt64(); save.Waypoint = reader.ReadInt32();
                // The route holds at most 64 points, and the area, read next, at most 32768.
                save.Direction = reader.ReadInt32(); Points(reader, save.Route, 64);
                save.BrushRadius = reader.ReadSingle(); Points(reader, save.Area, 32768);
                if (float.IsNaN(save.BrushRadius) || float.IsInfinity(save.BrushRadius))
                    throw new InvalidDataException("Invalid brush radius.");
                save.ManualWeaponControl = reader.ReadBoolean();
                save.ManualWeapon = reader.ReadInt32();
                // ItemCount must be read before the index lists and cargo it bounds; it is limited
                // to 256.
                save.ItemCount = Count(reader, 256);
                int inventoryLength = Count(reader, MaxBytes);
                save.Inventory = reader.ReadBytes(inventoryLength);
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
                // short read is turned into an exception here.
                if (save.Inventory.Length != inventoryLength) throw new EndOfStreamException();
                Indices(reader, save.Equipped, save.ItemCount);
                Indices(reader, save.Starters, save.ItemCount);
                // This can only be checked once ItemCount is known. -1, the default, is the one
                // allowed value below zero.
                if (save.ManualWeapon < -1 || save.ManualWeapon >= save.ItemCount)
                    throw new InvalidDataException("Invalid manual weapon.");
                int cargoCount = Count(reader, save.ItemCount);
                for (int i = 0; i < cargoCount; i++)
                {
                    int key = reader.ReadInt32(), amount = reader.ReadInt32();
                    // Cargo keys follow the same index rules as the lists, and amounts must be
                    // positive.
                    if (key < 0 || key >= save.ItemCount || amount <= 0 || save.Cargo.ContainsKey(key))
                        throw new InvalidDataException("Invalid saved cargo.");
                    save.Cargo.Add(key, amount);
                }
                // Leftover bytes mean a malformed or mismatched save, so the whole record is
                // rejected.
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing villager save data.");
                return save;
            }
        }
    }
}
