// Small working replacement for LDBTool: keeps the build bar's table (tab and slot -> item).
using System.Collections.Generic;

namespace xiaoye97
{
    public class LDBToolPlugin
    {
        public const string MODGUID = "ldbtool";
    }

    public static class LDBTool
    {
        // tab * 100 + slot -> item id
        public static readonly Dictionary<int, int> buildBar = new Dictionary<int, int>();

        public static void SetBuildBar(int category, int index, int itemId)
        {
            buildBar[category * 100 + index] = itemId;
        }
    }
}
