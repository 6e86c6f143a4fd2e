/*
 * Empty class with only a parameterless constructor and no state.
 */
namespace ZigbeeIoLib
{
public class ISniffer
{
    public ISniffer()
    {
    }
}
}
