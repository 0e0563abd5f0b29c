/*
 * Defines what a main pivot item exposes: loading with a phone page, unloading, and Back-key
 * handling.
 */
using Microsoft.Phone.Controls;

namespace WelriTor.Class_Library.Interfaces
{
    public interface IMainPivotItem
    {
        void Load(Microsoft.Phone.Controls.PhoneApplicationPage page);
        void Unload();
        bool HandleBackKeyPress();
    }
}
