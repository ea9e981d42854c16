using System;
using System.Collections.Generic;
using System.Linq;

namespace torrelio.MicroFlow.Extensions
{
    public static class CloneExtensions
    {
        /// <summary>
        /// Copia cada item da sequência pelo seu próprio Clone, mantendo o tipo do elemento.
        /// </summary>
        public static IEnumerable<T> Clone<T>(this IEnumerable<T> items) where T : ICloneable
        {
            return items.Select(item => (T)item.Clone());
        }
    }
}
