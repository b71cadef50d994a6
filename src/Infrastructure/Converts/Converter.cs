/*
 * Converts between units and parses Chinese numerals; AddTransientDependencies registers it as
 * itself and as IConverter. Each conversion looks up both units in a table of sizes in one base
 * unit. It multiplies by the source size and divides by the target size, so any two units of one
 * table convert in a single step.
 */
using Infrastructure.Abstructions;
using System;
using System.Collections.Generic;

namespace Infrastructure.Converts
{
    public class Converter : IConverter, ITransientDependency
    {
        public enum LengthUnits { M, CM, MM, KM, NM }
        public enum PresureUnits { MPA, KPA, Pascal, WaterZhu }
        /// <summary>
        /// m: square metre, km: square kilometre, ha: hectare, hu: 公亩, mu: 亩, fen: 分.
        /// </summary>
        public enum AreaUnits { m, km, ha, hu, mu, fen }

        // Each unit's size in metres, MPa and square metres.
        private static readonly Dictionary<LengthUnits, double> _metres = new Dictionary<LengthUnits, double>
        {
            { LengthUnits.M, 1 }, { LengthUnits.CM, 0.01 }, { LengthUnits.MM, 0.001 },
            { LengthUnits.KM, 1000 }, { LengthUnits.NM, 1e-9 },
        };
        private static readonly Dictionary<PresureUnits, double> _megapascals = new Dictionary<PresureUnits, double>
        {
            { PresureUnits.MPA, 1 }, { PresureUnits.KPA, 0.001 }, { PresureUnits.Pascal, 1e-6 },
            { PresureUnits.WaterZhu, 0.00980665 },
        };
        /// <summary>
        /// A 亩 is 10000/15, about 666.67 square metres or a fifteenth of a hectare; a 分 is a tenth
        /// of a 亩.
        /// </summary>
        private static readonly Dictionary<AreaUnits, double> _squareMetres = new Dictionary<AreaUnits, double>
        {
            { AreaUnits.m, 1 }, { AreaUnits.km, 1000000 }, { AreaUnits.ha, 10000 }, { AreaUnits.hu, 100 },
            { AreaUnits.mu, 10000.0 / 15 }, { AreaUnits.fen, 10000.0 / 150 },
        };
        /// <summary>
        /// A digit's index in this string is its value: 零 is 0 and 九 is 9.
        /// </summary>
        private const string _digits = "零一二三四五六七八九";

        public double ConvertLength(double value, LengthUnits from, LengthUnits to)
        {
            // Example: 100 MM to M is 100 × 0.001 / 1 = 0.1; a value outside the enum throws
            // KeyNotFoundException.
            return value * _metres[from] / _metres[to];
        }

        public double ConvertPresure(double value, PresureUnits from, PresureUnits to)
        {
            return value * _megapascals[from] / _megapascals[to];
        }

        public double ConvertArea(double value, AreaUnits from, AreaUnits to)
        {
            return value * _squareMetres[from] / _squareMetres[to];
        }

        public int ParseCnToInt(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new FormatException("不是中文数字:" + text);
            }
            // total holds the whole 万s, section the 十/百/千 part below them, digit the pending
            // digit; a 十 with no digit before it counts as 一十.
            int total = 0, section = 0, digit = 0;
            // 〇 and 两 are read as 零 and 二, so 两百 parses as 200.
            foreach (var c in text.Replace('〇', '零').Replace('两', '二'))
            {
                var index = _digits.IndexOf(c);
                if (index >= 0)
                {
                    digit = index;
                }
                else if (c == '十' || c == '百' || c == '千')
                {
                    var unit = c == '十' ? 10 : c == '百' ? 100 : 1000;
                    // Example 三百零五: 三 sets digit 3, 百 adds 300 to section, and 零 then 五 leave
                    // digit 5, giving 305. For 十二, the bare 十 adds 10 and 二 brings it to 12.
                    section += (digit == 0 ? 1 : digit) * unit;
                    digit = 0;
                }
                else if (c == '万')
                {
                    // Example 十二万三千: at 万 the total becomes (0 + 10 + 2) × 10000 = 120000, and 三千
                    // then adds 3000 for 123000.
                    total = (total + section + digit) * 10000;
                    section = 0;
                    digit = 0;
                }
                else
                {
                    throw new FormatException("不是中文数字:" + text);
                }
            }
            return total + section + digit;
        }
    }
}
