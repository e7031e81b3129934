/*
 * A Macro tied to a numbered key going down or up; its display name and trigger text both read
 * like "Key Down 3" or "Key Up 3", depending on the flag.
 */
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    class DeckMacro : Macro
    {
        internal bool IsKeyDown;
        internal int KeyNumber;

        public DeckMacro(bool isKeyDown, int keyNumber) : base(isKeyDown ? "Key Down " + keyNumber.ToString() : "Key Up " + keyNumber.ToString())
        {
            IsKeyDown = isKeyDown;
            KeyNumber = keyNumber;
        }
        internal override string GetTriggerText() {
            if(!IsKeyDown) return "Key Up " + KeyNumber.ToString();
            else  return "Key Down " + KeyNumber.ToString();
        }
    }

}
