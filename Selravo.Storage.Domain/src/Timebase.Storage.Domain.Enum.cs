/*
 * Extension that reads the Description text of the DisplayAttribute placed on an enum member,
 * found by looking up the member whose name matches the value.
 */
using MessagePack;
using System;
using System.Linq;
using System.Reflection;
using System.ComponentModel.DataAnnotations;

namespace Selravo.Storage.Domain
{
    public static class EnumHelper
    {
        public static string Description(this Enum enumValue)
        {
            // When no member has that name, such as for an undefined numeric value, FirstOrDefault
            // yields null and the method returns null.
            return enumValue.GetType().GetMember(enumValue.ToString())
                .FirstOrDefault()?.GetCustomAttribute<DisplayAttribute>().GetDescription();
        }
    }
}
