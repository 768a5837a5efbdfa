using HarmonyLib;
using UnityEngine;

namespace GoodTidings
{
    /// <summary>
    /// One kind of visit.
    /// </summary>
    internal abstract class Visit
    {
        /// <summary>
        /// Each kind supplies its own Id and Enabled. When Start returns false, no visit began.
        /// </summary>
        public abstract string Id { get; }
        public abstract bool Enabled { get; }

        /// <summary>
        /// Starts the visit around the given point; returns whether it started.
        /// </summary>
        public abstract bool Start(Vector3 basePoint);
    }
}
