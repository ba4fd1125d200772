/*
 * Empty class with only a parameterless constructor; it holds no constants.
 */
namespace Communication
{
    public class SystemConstants
    {
        public SystemConstants()
        {
        }
    }
}
