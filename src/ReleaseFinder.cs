/*
 * Selects registered releases by number and locates each release's package folder next to the
 * updater executable.
 */
using PrineRel.Releases;
using System;
using System.Collections.Generic;
using System.Linq;
using PrineRel.Helpers;
using System.IO;

namespace PrineRel
{
    class ReleaseFinder: IReleaseFinder
    {
        private readonly List<IRelease> releases;

        public ReleaseFinder(List<IRelease> releases)
        {
            this.releases = releases;
        }

        public List<IRelease> Find(string[] numbers)
        {
            // The result follows Number order, not argument order; unknown or repeated numbers add
            // nothing, so an empty list means nothing matched.
            return releases.OrderBy(r => r.Number).Where(r => numbers.Contains(r.Number)).ToList();
        }

        public string GetDirectory(IRelease release)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eRxPackages", release.Number);
        }
    }
}
