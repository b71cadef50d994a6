using System;

namespace Infrastructure.Excel
{
    /// <summary>
    /// Names the sheet that a type is read from.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SheetAttribute : Attribute
    {
        public SheetAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
