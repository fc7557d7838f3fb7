/*
 * Registers the AutoCAD command NORMIUM, which opens the chat window through ChatLauncher.
 */
using Autodesk.AutoCAD.Runtime;
using JalriVex.NormiumAutoCAD.Services;

namespace JalriVex.NormiumAutoCAD.Entry
{
    public class NormiumCommand
    {
        [CommandMethod("NORMIUM")]
        public void OpenChat()
        {
            ChatLauncher.OpenChat();
        }
    }
}
