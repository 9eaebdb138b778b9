/*
 * Holds one value per platform and converts implicitly to the value for the running platform, so
 * it can be used where a plain T is expected. Any platform not matched by the first three cases
 * falls through to the Windows value.
 */
using Xamarin.Forms;

namespace CYTATOR
{
    public class XOnPlatform<T>
    {
    public T iOS { get; set; }
    public T Android { get; set; }
    public T WinPhone { get; set; }
    public T Windows { get; set; }
 
    public static implicit operator T(XOnPlatform<T> onPlatform)
    {
        switch (Device.RuntimePlatform)
        {
            case Device.iOS:
                return onPlatform.iOS;
            case Device.Android:
                return onPlatform.Android;
            case "WinPhone":
                return onPlatform.WinPhone;
            default:
                return onPlatform.Windows;
        }
    }
  }
}
