/*
 * Maps known device product identifiers to names, with Unknown given 0xffff.
 */
namespace GARVOTOR.Devices
{
    public enum DevicePid
    {
        Unknown = 0xffff, PC = 1, ISA500 = 1242, ISM3D = 1444, ISD4000 = 1299, ISS360 = 1660, TestJig = 1291
    }
}
