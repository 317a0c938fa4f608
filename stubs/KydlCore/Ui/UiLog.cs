// Replacement for KydlCore's UiLog: the UI kit's debug lines, which go to ModLog.Verbose (written
// only while the mod's debug log is on).
using KydlCore.Common;

namespace KydlCore.Ui
{
    public static class UiLog
    {
        public static void Verbose(string m)
        {
            ModLog.Verbose(m);
        }
    }
}
