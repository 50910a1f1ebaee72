/*
 * Returns the single TAttribute on an enum value's field, or null when there is none; more than
 * one match throws, as does a value with no member name.
 */
using System;
using System.Linq;

namespace PDFPlusPlus
{
    public static class EnumExtensions
    {
        public static TAttribute GetAttribute<TAttribute>(this Enum value)
            where TAttribute : Attribute
        {
            var type = value.GetType();
            var name = Enum.GetName(type, value);
            return type.GetField(name)
                .GetCustomAttributes(false)
                .OfType<TAttribute>()
                .SingleOrDefault();
        }
    }
}
