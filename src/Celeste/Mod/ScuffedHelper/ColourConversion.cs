/*
 * Parses hex colour strings of six or eight digits, with or without '#', into XNA colours, and
 * comma-separated strings into lists of them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ScuffedHelper
{
    class ColourConversion
    {
        public static Color GetColour(string Colour)
        {
            Colour = Colour.Replace("#", "");
            Colour = Colour.Trim();
            Color Output = Calc.HexToColor(Colour.Substring(0, 6));
            float alpha;
            try
            {
                // Digits 6 and 7 form alpha. With only six digits the index throws and the opaque
                // colour is returned. Otherwise the multiply scales every channel: "ff000080"
                // gives alpha 128/255, so red and alpha both land near 128.
                alpha = ((Calc.HexToByte(Colour[6]) * 16) + Calc.HexToByte(Colour[7])) / 255f;
            }
            catch (IndexOutOfRangeException)
            {
                return Output;
            }
            Output *= alpha;
            return Output;
        }
        public static List<Color> GetColourList(string Colours)
        {
            List<Color> Output = new List<Color>();
            // Pieces are split on commas only; GetColour trims each one.
            foreach (string Colour in Colours.Split(',', StringSplitOptions.None))
            {
                Output.Add(GetColour(Colour));
            }
            return Output;
        }
    }
}
