/*
 * ResourceHelper looks up localized strings by assembly, resource class and key. On first use of
 * an assembly it loads it and caches one ResourceManager per embedded resource, then finds the
 * class by name suffix and asks that manager for the key. Interval<T> models inclusive ranges over
 * a comparable type, with containment, intersection, merging and subtraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace AlraNix
{
	public static class ResourceHelper
	{
		/// <summary>
		/// Keyed by upper-cased assembly name and guarded by locking on itself; entries are never
		/// removed.
		/// </summary>
		private static readonly IDictionary<string,  ResourceData[]> AssemblyResources = new Dictionary<string, ResourceData[]>();

		private static string Resource(string assemblyName, string classKey, string resourceKey)
		{
			classKey = classKey.ToUpperInvariant();
			assemblyName = assemblyName.ToUpperInvariant();
			ResourceData[] resources;
			lock (AssemblyResources)
			{
			if (!AssemblyResources.ContainsKey(assemblyName))
			{
				var assembly = Assembly.Load(assemblyName);
				// Dropping the last 10 characters strips the ".resources" suffix from each
				// manifest resource name to get the base name.
				resources = assembly.GetManifestResourceNames().Select(x => new ResourceData(x.Remove(x.Length - 10), assembly)).ToArray();
				AssemblyResources.Add(assemblyName, resources);
			}
			else
			{
				resources = AssemblyResources[assemblyName];
			}
			}
			// "Errors" matches a base name such as "ALRANIX.RESOURCES.ERRORS". SingleOrDefault
			// throws if two resources end with the same class name.
			var resource = resources.SingleOrDefault(x => x.Path.EndsWith("." + classKey));
			if (resource == null)
			{
				throw new Exception($"Ресурс не найден {classKey}");
			}
			// A key that is absent from a found resource gives null from GetString.
			return  resource.ResourceManager.GetString(resourceKey);
		}

		public static string Resource(string assemblyName, string classResourceKey)
		{
			// "Errors.NotFound" splits into the class "Errors" and the key "NotFound". A key with
			// no dot, or with more than one, throws ArgumentException.
			var keys = classResourceKey.Split('.');
			if (keys == null || keys.Length != 2)
			{
				throw new ArgumentException($"{classResourceKey} is not valid resource key. Provide key in \"ResourceClass.ResourceName\" format!");
			}
			return Resource(assemblyName, keys[0], keys[1]);
		}

		public static string GeneralResource(string classResourceKey)
		{
			return Resource("AlraNix.Resources", classResourceKey);
		}

		public static string GeneralResource(string classKey, string resourceKey)
		{
			return Resource("AlraNix.Resources", classKey, resourceKey);
		}

		/// <summary>
		/// Any lookup failure, such as an unloadable assembly, an unknown class or an ambiguous
		/// match, returns defaultValue. It is rethrown as a generic Exception only when
		/// defaultValue is null. A missing key with a null default returns null without throwing.
		/// </summary>
		public static string Resource(string assemblyName, string classKey, string resourceKey, string defaultValue)
		{
	        try
			{
				var resource = Resource(assemblyName, classKey, resourceKey);

				if (resource == null)
				{
					resource = defaultValue;
				}

				return resource;
			}
			catch
			{
				if (defaultValue == null)
				{
					throw new Exception($"Resource {classKey}.{resourceKey} not found!");
				}
				return defaultValue;
			}
		}

		public static string GeneralResource(string classKey, string resourceKey, string defaultValue)
		{
			try
			{
				var resource = Resource("AlraNix.Resources", classKey, resourceKey);

				if (resource == null)
				{
					resource = defaultValue;
				}

				return resource;
			}
			catch
			{
				if (defaultValue == null)
				{
					throw new Exception($"Resource {classKey}.{resourceKey} not found!");
				}
				return defaultValue;
			}
		}

		internal class ResourceData
		{
			private readonly string _path;
			private readonly ResourceManager _resourceManager;

			public ResourceData(string path, Assembly assembly)
			{
				if (path == null)
				{
					throw new ArgumentNullException("path");
				}

				if (assembly == null)
				{
					throw new ArgumentNullException("assembly");
				}

				_path = path.ToUpperInvariant();
				_resourceManager = new ResourceManager(_path, assembly) { IgnoreCase = true };
			}

			public string Path
			{
				get { return _path; }
			}

			public ResourceManager ResourceManager
			{
				get { return _resourceManager; }
			}
		}
	}

    /// <summary>
    /// Both bounds are inclusive, and the constructor accepts a min greater than max without
    /// change.
    /// </summary>
    public class Interval<T> : IEquatable<Interval<T>> where T : IComparable<T>
    {
        private readonly T _min;
        private readonly T _max;

        public Interval(T min, T max)
        {
            _min = min;
            _max = max;
        }

        public T Min
        {
            get { return _min; }
        }

        public T Max
        {
            get { return _max; }
        }

        public bool Contains(T value)
        {
            return value.CompareTo(_min) >= 0 && value.CompareTo(_max) <= 0;
        }

        public bool Contains(Interval<T> value)
        {
            // The argument must itself have Max not below Min, and both of its ends must lie
            // inside this interval.
            return value.Max.CompareTo(value.Min) >= 0 && Contains(value.Min) && Contains(value.Max);
        }

        public bool IsIntersection(Interval<T> value)
        {
            // Ranges overlap when the larger minimum does not exceed the smaller maximum, so
            // touching ranges count: [1,3] and [3,5] meet at 3.
            var start = _min.CompareTo(value.Min) > 0 ? _min : value.Min;
            var finish = _max.CompareTo(value.Max) < 0 ? _max : value.Max;
            return start.CompareTo(finish) <= 0;
        }

        public bool IsIntersection(IEnumerable<Interval<T>> values)
        {
            var valuesEnumerator = values.GetEnumerator();
            while (valuesEnumerator.MoveNext())
            {
                if (IsIntersection(valuesEnumerator.Current))
                {
                    return true;
                }
            }
            return false;
        }

        public Interval<T> Intersect(Interval<T> value)
        {
            var start = _min.CompareTo(value.Min) > 0 ? _min : value.Min;
            var finish = _max.CompareTo(value.Max) < 0 ? _max : value.Max;
            // Disjoint ranges give null, and touching ranges give a single-point interval.
            if (start.CompareTo(finish) > 0)
            {
            	return null;
            }
            return new Interval<T>(start, finish);
        }

        public List<Interval<T>> Intersect(IEnumerable<Interval<T>> values)
        {
            return values
            	.Where(interval => IsIntersection(interval))
            	.Select(interval => Intersect(interval))
            	.ToList();
        }

        /// <summary>
        /// Merging needs a real overlap, so [1,2] and [3,4] over integers are not combined.
        /// </summary>
        public bool IsCombination(Interval<T> value)
        {
            return IsIntersection(value);
        }

        public Interval<T> Combine(Interval<T> value)
        {
            if (!IsCombination(value))
            {
            	return null;
            }
            var start = _min.CompareTo(value.Min) < 0 ? _min : value.Min;
            var finish = _max.CompareTo(value.Max) > 0 ? _max : value.Max;
            return new Interval<T>(start, finish);
        }

        public List<Interval<T>> Combine(List<Interval<T>> values)
        {
            // Changes the caller's list: this interval is appended and the list is sorted by Min.
            values.Add(this);
            values.Sort(SorterByMin);
            var current = values[0];
            var result = new List<Interval<T>>(values.Count);
            var combines = false;
            // The first pass combines values[0] with itself. Trace: this [5,7] with [1,3], [2,4],
            // [8,9] sorts to [1,3], [2,4], [5,7], [8,9] and yields [1,4], [5,7], [8,9].
            foreach (var interval in values)
            {
                combines = current.IsCombination(interval);
                if (combines)
                {
                    current = current.Combine(interval);
                }
                else
                {
                    result.Add(current);
                    current = interval;
                }
            }
            result.Add(current);
            result.TrimExcess();
            return result;
        }

        public Interval<T>[] Exclude(Interval<T> value)
        {
            // Strict containment splits the range in two and keeps the cut points: [1,10] minus
            // [3,5] gives [1,3] and [5,10]. Otherwise one side is trimmed, so [1,10] minus [5,12]
            // gives [1,5], and full coverage by [0,12] gives null.
            if (_min.CompareTo(value.Min) < 0 && _max.CompareTo(value.Max) > 0)
            {
            	return new[] { new Interval<T>(_min, value.Min), new Interval<T>(value.Max, _max) };
            }
            var start = _min.CompareTo(value.Min) < 0 ? _min : value.Max;
            var finish = _max.CompareTo(value.Max) > 0 ? _max : value.Min;
            if (start.CompareTo(finish) > 0)
            {
            	return null;
            }
            return new[] { new Interval<T>(start, finish) };
        }

        public List<Interval<T>> Exclude(List<Interval<T>> values)
        {
            var result = new List<Interval<T>>(values.Count);
            result.Add(this);
            foreach (var interval in values)
            {
                var next = new List<Interval<T>>(result.Count);
                foreach (var piece in result)
                {
                    // Each excluded interval is applied to every piece left so far. Pieces it
                    // misses pass through, and fully covered pieces drop out.
                    if (piece.IsIntersection(interval))
                    {
                        var subResult = piece.Exclude(interval);
                        if (subResult != null)
                        {
                            next.AddRange(subResult);
                        }
                    }
                    else
                    {
                        next.Add(piece);
                    }
                }
                result = next;
            }
            return result;
        }

        /// <summary>
        /// Sorts by Min only, and the sort keeps no defined order for ties.
        /// </summary>
        private static int SorterByMin(Interval<T> a, Interval<T> b)
        {
            return a.Min.CompareTo(b.Min);
        }

        public bool Equals(Interval<T> other)
        {
            return other._min.CompareTo(_min) == 0 && other._max.CompareTo(_max) == 0;
        }
    }
}
