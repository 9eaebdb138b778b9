/*
 * Adds no members to Label; it is only a separate type.
 */
using Xamarin.Forms;

namespace CYTATOR
{
    public class DipLabel : Label
{
    }
}
