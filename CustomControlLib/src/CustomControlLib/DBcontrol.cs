/*
 * Declares an internal class whose only member is an empty parameterless constructor.
 */
namespace CustomControlLib
{
    class DBcontrol
    {
        public DBcontrol()
        {

        }
    }
}
