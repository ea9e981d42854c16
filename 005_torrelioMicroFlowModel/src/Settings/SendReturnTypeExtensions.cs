/*
 * Turns a SendReturnType value into the text of its Description attribute, read by reflection.
 */
using System.ComponentModel;

namespace torrelio.MicroFlow.Model.Settings
{
    public static class SendReturnTypeExtensions
    {
        public static string GetText(this SendReturnType val)
        {
            var attribute = (DescriptionAttribute[])val.GetType().GetField(val.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);

            // A member without a Description attribute yields an empty string.
            if (attribute.Length == 0)
                return string.Empty;

            return attribute[0].Description;
        }
    }
}
