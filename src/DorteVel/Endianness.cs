/*
 * Names the two byte orders a value can be stored in: little-endian and big-endian.
 */
namespace DorteVel
{
  internal enum Endianness
  {
    Little,
    Big
  }
}
