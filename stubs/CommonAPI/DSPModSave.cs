// Small working replacement for DSPModSave: the interface of a plug-in whose data goes into the game's save.
using System.IO;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }
}
