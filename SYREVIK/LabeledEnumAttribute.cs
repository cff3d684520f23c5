/*
 * Attaches a read-only display label to enum values; the attribute is allowed only on fields.
 */
using System;

namespace SYREVIK
{
    /// <summary>
    /// 列挙値の表示名
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class LabeledEnumAttribute : Attribute
    {
        public readonly string Label;

        public LabeledEnumAttribute(string label)
        {
            Label = label;
        }
    }
}
