namespace Infrastructure.Converts
{
    public interface IConverter
    {
        double ConvertLength(double value, Converter.LengthUnits from, Converter.LengthUnits to);
        double ConvertPresure(double value, Converter.PresureUnits from, Converter.PresureUnits to);
        double ConvertArea(double value, Converter.AreaUnits from, Converter.AreaUnits to);

        /// <summary>
        /// Turns a Chinese numeral such as 十二 into 12; any other text throws.
        /// </summary>
        int ParseCnToInt(string text);
    }
}
