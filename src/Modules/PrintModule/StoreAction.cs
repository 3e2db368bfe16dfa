using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.Models.Base.ImageStorage;

namespace Alsaren.Modules.PrintModule.KeyAction
{
    /// <summary>
    /// The store key's action. Modules register checks for a kind of storer; a store by that
    /// storer goes ahead only when every check registered for it passes.
    /// </summary>
    public static class StoreAction
    {
        private static readonly List<KeyValuePair<Type, Func<StoreFileFormat, StoreDestinationEnum, bool>>> Checkers = new List<KeyValuePair<Type, Func<StoreFileFormat, StoreDestinationEnum, bool>>>();

        public static void RegisterStoreChecker(KeyValuePair<Type, Func<StoreFileFormat, StoreDestinationEnum, bool>> checker)
        {
            lock (Checkers)
            {
                Checkers.Add(checker);
            }
        }

        public static bool CheckStorer(Type storerType, StoreFileFormat fileFormat, StoreDestinationEnum destination)
        {
            List<Func<StoreFileFormat, StoreDestinationEnum, bool>> checks;
            lock (Checkers)
            {
                checks = Checkers.Where(c => c.Key == storerType).Select(c => c.Value).ToList();
            }

            return checks.All(check => check(fileFormat, destination));
        }
    }
}
