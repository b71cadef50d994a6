using System;

namespace Infrastructure.Excel
{
    /// <summary>
    /// The header text of a property's column; on an object property, the text of the group
    /// header over its members' columns.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}
