/*
 * Scans every part of a vessel for one named resource. Two methods sum either the stored amount or
 * the capacity over all parts. The other two return the first part, in the vessel's part order,
 * that can give the resource (holds more than zero) or take it (is below capacity).
 */
using System;
using UnityEngine;

namespace SyveTo.Core
{
    class ResourceUtils
    {
        public static double GetAvailableResource(Vessel v, String name)
        {
            // Parts whose resource lookup yields null are skipped, so a vessel without the
            // resource sums to 0.
            double amount = 0;
            foreach (var part in v.parts)
            {
                PartResource res = part.Resources[name];
                if (res != null)
                {
                    amount += res.amount;
                }
            }
            return amount;
        }

        public static double GetResourceCapacity(Vessel v, String name)
        {
            double cap = 0;
            foreach (var part in v.parts)
            {
                PartResource res = part.Resources[name];
                if (res != null)
                {
                    cap += res.maxAmount;
                }
            }
            return cap;
        }

        /// <summary>
        /// Returns null when no part holds a positive amount, so an empty container is never picked
        /// as a source.
        /// </summary>
        public static Part GetSourceResourceContainer(Vessel v, String name)
        {
            Part p = null;
            foreach (var part in v.parts)
            {
                PartResource res = part.Resources[name];
                if (res != null)
                {
                    if (res.amount > 0)
                    {
                        p = part;
                        break;
                    }
                }
            }
            return p;
        }

        /// <summary>
        /// A full container is skipped, so this returns null when every container is full or none
        /// exists.
        /// </summary>
        public static Part GetTargetResourceContainer(Vessel v, String name)
        {
            Part p = null;
            foreach (var part in v.parts)
            {
                PartResource res = part.Resources[name];
                if (res != null)
                {
                    if (res.amount < res.maxAmount)
                    {
                        p = part;
                        break;
                    }
                }
            }
            return p;
        }
    }
}
