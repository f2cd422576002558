/*
 * Holds a string of characters with a flag saying whether an empty value is allowed.
 */
namespace SevenZip.CommandLineParser
{
  internal class CommandSubCharsSet
  {
    public string Chars = "";
    public bool EmptyAllowed;
  }
}
