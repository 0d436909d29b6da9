/*
 * Supplies the usage text pieces from resources for the help box, and lines up argument
 * descriptions by expanding tab stops into spaces.
 */
using weldaVo.Work.Tools.Properties;
using System.Text;

namespace weldaVo.Work.Tools
{
  public class WToolUsage
  { 
    public string Caption
    {
      get
      {
        return Resources.IDS_TOOL_CAPTION;
      }
    }

    public string Description
    {
      get
      {
        return Resources.IDS_TOOL_DESCRIPTION;
      }
    }

    public string Syntax
    {
      get
      {
        return Resources.IDS_TOOL_SYNTAX;
      }
    }

    /// <summary>
    /// Each argument line is indented by two spaces before tabs are expanded, so the indent counts
    /// toward the tab columns.
    /// </summary>
    public string Arguments
    {
      get
      {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(Resources.IDS_TOOL_ARGUMENT_1.Insert(0, string.Empty.PadRight(2, ' ')).ReplaceTab());
        sb.AppendLine(Resources.IDS_TOOL_ARGUMENT_2.Insert(0, string.Empty.PadRight(2, ' ')).ReplaceTab());

        return sb.ToString();
      }
    }

    public string Notes
    {
      get
      {
        return Resources.IDS_TOOL_NOTES;
      }
    }

    public string Examples
    {
      get
      {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(Resources.IDS_TOOL_EXAMPLE_1);
        sb.AppendLine();
        sb.AppendLine(Resources.IDS_TOOL_EXAMPLE_2);

        return sb.ToString();
      }
    }
  }

  public static class WToolStringExtensions
  {
    /// <summary>
    /// Turns the two-character text \t, as well as real tabs, into spaces up to the next multiple
    /// of 8 columns. For "  /help" (7 chars) a tab adds 1 space and reaches column 8, while a piece
    /// of exactly 8 chars gets a full 8 spaces. Columns count from the start of input, not from any
    /// newline inside it.
    /// </summary>
    public static string ReplaceTab(this string input)
    {
      if (string.IsNullOrEmpty(input))
      {
        return input;
      }

      var pieces = input.Replace("\\t", "\t").Split('\t');
      // Without a tab there is one piece, and the input is returned unchanged.
      if (pieces == null || pieces.Length == 1)
      {
        return input;
      }

      StringBuilder sb = new StringBuilder(pieces[0]);
      int posWord = pieces[0].Length;
      for (int pos = 1; pos < pieces.Length; pos++)
      {
        int spaces = 8 - posWord % 8;
        sb.Append(string.Empty.PadRight(spaces, ' '));
        posWord += spaces;

        sb.Append(pieces[pos]);
        posWord += pieces[pos].Length;
      }

      return sb.ToString();
    }
  }
}
