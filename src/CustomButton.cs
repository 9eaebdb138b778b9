/*
 * Adds no members to Button; it is only a separate type.
 */
using Xamarin.Forms;

namespace CYTATOR
{
    public class CustomButton : Button
{
    }
}
