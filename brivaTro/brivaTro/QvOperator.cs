/*
 * Holds an operator's configuration strings and turns the column entries written in RuleCode into
 * QVX field headers. GetColumnDescriptions runs a regular expression over RuleCode and returns one
 * name-to-value dictionary for each numbered entry. GetColumns maps each dictionary's BigEndian,
 * ByteWidth, CodePage, Extent, FieldName, NullRepresentation and Type values onto a
 * QvxTableHeaderQvxFieldHeader. On any failure it shows an error box and returns the columns built
 * so far.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using Renrebex.Deployment;
using System.Security.Principal;
using System.Windows;
using System.Text.RegularExpressions;
using QvQVXConnector;

namespace brivaTro{
  public class QvOperator : OperatorBase {
    #region configuration properties
    public string OutputFilePath { get; set; }
    /// <summary>
    /// RuleCode is the text that GetColumnDescriptions parses for column entries.
    /// </summary>
    public string RuleCode { get; set; }
    public string FolderPath { get; set; }
    public string FolderPathParameterName { get; set; }
    public string OutputFileName { get; set; }
    #endregion

    #region helpers
    public IEnumerable<QvxTableHeaderQvxFieldHeader> GetColumns() {
      IList<QvxTableHeaderQvxFieldHeader> columnList = new List<QvxTableHeaderQvxFieldHeader>();
      try {
        foreach(var column in GetColumnDescriptions()) {
          // Only a case-insensitive "true" sets BigEndian; any other text gives false. Enum.Parse
          // is called without ignoreCase, so the Extent, NullRepresentation and Type texts must
          // match member names exactly.
          columnList.Add(new QvxTableHeaderQvxFieldHeader() {
            BigEndian = column["BigEndian"].ToLower() == "true",
            ByteWidth = column["ByteWidth"],
            CodePage = column["CodePage"],
            Extent = (QvxFieldExtent)Enum.Parse(typeof(QvxFieldExtent), column["Extent"]),
            FieldName = column["FieldName"],
            NullRepresentation = (QvxNullRepresentation)Enum.Parse(typeof(QvxNullRepresentation), column["NullRepresentation"]),
            Type = (QvxFieldType)Enum.Parse(typeof(QvxFieldType), column["Type"])
          });
        }
      } catch(Exception) {
        // A missing name, an unknown enum text, a null RuleCode or a repeated name all end here,
        // and the list still holds the columns added before the failure.
        ShowColumnsError();
      }
      return columnList;
    }

    // Kept apart so that Mono, which lacks WPF, fails only this method and not GetColumns.
    private static void ShowColumnsError() {
      MessageBox.Show("An error occurred retrieving the column metadata.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
    }

    private IEnumerable<Dictionary<string,string>> GetColumnDescriptions() {
      // Each match is one numbered entry such as [1] = {[[=[FieldName]=]] = [=[Amount]=], ...}. A
      // name stops at the first ']=]]' and a value at the first comma or ']', so several pairs may
      // share a line.
      Regex regex = new Regex(
        @"\[\s?(?<index>\d+)\s?\]\s?=\s?" +
          @"{[.\n]*" +
            @"(?:" +
              @"\s*\[\s*" +
                @"\[=\[" +
                   @"(?<param>.+?)" +
                "\\]=\\]\\s*]" +
                @"\s*=\s*" +
                @"{?" +
                @"(?:\[=\[)?" +
                   @"(?<value>[^,\]]+)" +
                @"(?:\]=\])?}?" +
                @"\r?\n?[,]?" +
             @")*",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);      
      
      var matches = regex.Matches(RuleCode);
      List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();

      // The dictionaries come out in the order their entries appear in RuleCode.
      foreach(Match match in matches) {
        var groups = match.Groups;
        var dictionary = new Dictionary<string, string>();
        // The param and value captures of one match are paired by position. An iteration of the
        // repeated group records a pair only when both parts match, so the two counts agree. A
        // name repeated within one entry makes Add throw.
        for(int i = 0; i < groups["param"].Captures.Count; i++) {
          dictionary.Add(groups["param"].Captures[i].Value, groups["value"].Captures[i].Value);
        }
        result.Add(dictionary);
      }
      return result;
    }

    #endregion
  }
}
