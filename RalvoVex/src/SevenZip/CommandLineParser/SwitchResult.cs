/*
 * Records one parsed switch: whether it was present, whether it had a minus, its post strings and
 * a character index.
 */
using System.Collections;

namespace SevenZip.CommandLineParser
{
  public class SwitchResult
  {
    public bool ThereIs;
    public bool WithMinus;
    public ArrayList PostStrings = new ArrayList();
    public int PostCharIndex;
    public SwitchResult()
    {
      ThereIs = false;
    }
  }
}
