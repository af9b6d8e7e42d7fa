/*
 * Static byte utilities that pack two nibbles into one byte and split them back, and that compare
 * byte arrays element by element.
 */
namespace MBX_2_0
{
    /// <summary>
    /// Helper class - content must not be seen by the user
    /// </summary>
    internal class MbxHelper
    {
        internal static byte CreateByteFromNibbles(byte FirstNibble, byte SecondNibble)
        {
            // Only the low four bits of each input are kept, so (0x3, 0x2) gives 0x32 and (0x13,
            // 0x2) also gives 0x32.
            return (byte)(((FirstNibble << 4) & 0xF0) + ((SecondNibble) & 0x0F));
        }

        internal static void SplitIntoNibbles(byte Input, out byte FirstNibble, out byte SecondNibble)
        {
            FirstNibble = (byte)((Input >> 4) & 0x0f);
            SecondNibble = (byte)(Input & 0x0f);
        }

        internal static bool ArrayEqual(byte[] first, byte[] second)
        {
            int i;

            // Returns false when either array is null, even when both are; otherwise true needs
            // equal lengths and equal elements at every index.
            if (second == null || first == null)
                return false;

            if (first.Length == second.Length)
            {
                for (i = 0; i < first.Length; i++)
                {
                    if (first[i] != second[i])
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }

            return true;
        }
    }
}
