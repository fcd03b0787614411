// Stand-in for the maker's WelmeVio.Functional: an option type and enumerable helpers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace WelmeVio.Functional
{
    /// <summary>Either a value (Just) or none (Nothing); the default is Nothing, and enumerating
    /// gives the value once or not at all.</summary>
    [Serializable]
    public struct Maybe<T> : IEnumerable<T>
    {
        private readonly bool hasValue;
        private readonly T value;

        private Maybe(T value)
        {
            this.value = value;
            hasValue = value != null;
        }

        public static Maybe<T> Nothing
        {
            get { return new Maybe<T>(); }
        }

        /// <summary>A null value gives Nothing.</summary>
        public static implicit operator Maybe<T>(T value)
        {
            return new Maybe<T>(value);
        }

        public TResult Match<TResult>(Func<TResult> nothing, Func<T, TResult> just)
        {
            return hasValue ? just(value) : nothing();
        }

        public IEnumerator<T> GetEnumerator()
        {
            if (hasValue)
            {
                yield return value;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class EnumerableEx
    {
        public static void DisposeAll<T>(this IEnumerable<T> source) where T : IDisposable
        {
            foreach (T item in source)
            {
                if (item != null)
                {
                    item.Dispose();
                }
            }
        }

        public static void ForAll<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }

        /// <summary>The items that are a TResult, cast to it.</summary>
        public static IEnumerable<TResult> SafeCast<TResult>(this IEnumerable source)
        {
            foreach (object item in source)
            {
                if (item is TResult)
                {
                    yield return (TResult)item;
                }
            }
        }
    }
}
