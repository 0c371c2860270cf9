/*
 * Combines predicate delegates with short-circuit AND and OR; being delegates, not expression
 * trees, they run in memory.
 */
using System;
using System.Linq.Expressions;

namespace cadmin_api.Helpers
{
    public static class LinqHelper
    {
        public static Func<T, bool> And<T>(this Func<T, bool> left, Func<T, bool> right) =>
        a => left(a) && right(a);

        public static Func<T, bool> Or<T>(this Func<T, bool> left, Func<T, bool> right) =>
            a => left(a) || right(a);
    }
}
