/*
 * Stores one display's number, size and position, and converts it to and from pipe-separated text
 * in the order number, width, height, left, top.
 */
namespace RenneRia
{
    public class ScreenInfo
    {
        public int DisplayNumber { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Left { get; set; }
        public int Top { get; set; }

        // Serialize to a simple string format
        public override string ToString()
        {
            // For example, display 1 at 1920x1080 with origin 0,0 gives "1|1920|1080|0|0".
            return $"{DisplayNumber}|{Width}|{Height}|{Left}|{Top}";
        }

        // Deserialize from a string
        public static ScreenInfo FromString(string data)
        {
            // Expects at least five integer fields in this order. Fewer fields throw
            // IndexOutOfRangeException, non-integers throw FormatException, and extra fields are
            // ignored.
            var parts = data.Split('|');
            return new ScreenInfo
            {
                DisplayNumber = int.Parse(parts[0]),
                Width = int.Parse(parts[1]),
                Height = int.Parse(parts[2]),
                Left = int.Parse(parts[3]),
                Top = int.Parse(parts[4])
            };
        }
    }

}
