using System;
using System.Linq;
using System.Reflection;

namespace Helpers
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Copies each readable, non-indexed property to a destination property with the same name, a
        /// non-private instance setter and an assignable type. All other properties are skipped.
        /// Values are assigned directly, so reference-type properties end up shared.
        /// </summary>
        public static void CopyPropertiesTo(this object source, object destination)
        {
            if (source == null || destination == null)
            {
                throw new Exception("Source or/and Destination Objects are null");
            }
            var targetType = destination.GetType();

            foreach (var item in source.GetType().GetProperties().Select(srcProp => new { srcProp, targetProperty = targetType.GetProperty(srcProp.Name) }).Where(x => x.srcProp.CanRead && x.srcProp.GetIndexParameters().Length == 0 && x.targetProperty != null && x.targetProperty.GetSetMethod(true) != null && !x.targetProperty.GetSetMethod(true).IsPrivate && (x.targetProperty.GetSetMethod(true).Attributes & MethodAttributes.Static) == 0 && x.targetProperty.PropertyType.IsAssignableFrom(x.srcProp.PropertyType)).Select(x => new { sourceProperty = x.srcProp, x.targetProperty }))
            {
                item.targetProperty.SetValue(destination, item.sourceProperty.GetValue(source, null), null);
            }
        }
    }
}
