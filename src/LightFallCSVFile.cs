using System;
using System.Collections.Generic;

/// <summary>
/// Layout: line 1 "file-version,N", line 2 column names starting with "id", then data rows split on
/// commas with no quoting.
/// </summary>
public class LightFallCSVFile
{
    // CSV META

    private const int METADATA_LINES = 2;
    /// <summary>
    /// Files with a higher version set isClientOutdated and are rejected.
    /// </summary>
    private const int CURRENT_VERSION = 1;
    private char SEPARATOR = ',';
    private string[] NEW_LINES = new string[] { "\r\n", "\r", "\n" };
    
    private const string VERSION_LABEL = "file-version";
    private const string ID_LABEL = "id";

    // CSV META

    // state of the file
    public bool isValid { get; private set; }

    // when file version is greater than current version
    public bool isClientOutdated { get; private set; }

    // file data
    public string[] collumns { get; private set; }
    public string[][] rows { get; private set; }

    // indexes
    public Dictionary<string, string[]> rowsById { get; private set; }

    // Here we assume file is valid, but give it a simple ways to check its consistency
    public LightFallCSVFile(string text)
    {
        // split with "\r\n", '\r' or '\n' just to be safe
        string[] lines = text.Split(NEW_LINES, System.StringSplitOptions.RemoveEmptyEntries);

        // Missing version or header line, invalid file
        if(lines == null || lines.Length < METADATA_LINES)
        {
            // Every early return leaves collumns, rows and rowsById null; check isValid first.
            isValid = false;
            return;
        }

        // Extract version data from file, its on the first line
        if (!FindVersion(lines[0]))
        {
            isValid = false;
            // Reached both for a malformed first line and for a too-new version.
            return;
        }
        
        // Read collumns names from Cvs
        collumns = TrimItems(lines[1].Split(SEPARATOR));

        // Sanity check columns labels
        if (collumns[0] != ID_LABEL)
        {
            isValid = false;
            return;
        }

        // Read raw rows data
        string[][] tmpRows = new string[lines.Length - METADATA_LINES][];
        // We skip first line (file version) and second line (collunm names)
        int tmpRowIndex = 0;
        for (int i = METADATA_LINES; i < lines.Length; i++)
        {
            string content = lines[i];
            // Data cells are not trimmed, unlike header and version cells, so spaces stay part of
            // the value.
            string[] row = content.Split(SEPARATOR);
            tmpRows[tmpRowIndex] = row;

            tmpRowIndex++;
        }

        // Create indexes
        rowsById = new Dictionary<string, string[]>();

        List<string[]> tmpRowsList = new List<string[]>();

        for (int i = 0; i < tmpRows.Length; i++)
        {
            // don't account for rows with incomplete data
            if (tmpRows[i].Length != collumns.Length)
                continue;
            else
                tmpRowsList.Add(tmpRows[i]);

            // A duplicate id throws here, since Add does not overwrite.
            rowsById.Add(tmpRows[i][0], tmpRows[i]);
        }

        // Rows with a wrong cell count are dropped from both rows and rowsById.
        rows = tmpRowsList.ToArray();

        isValid = true;
    }

    // take out unused whitespace and empty strings
    private string[] TrimItems(string[] items)
    {
        List<string> result = new List<string>();

        for (int i = 0; i < items.Length; i++)
        {
            // Also trims the caller's array in place.
            items[i] = items[i].Trim();

            if (string.IsNullOrEmpty( items[i]))
                continue;

            result.Add(items[i]);
        }

        return result.ToArray();
    }

    // Parse version string into usable data
    private bool FindVersion(string versionString)
    {
        string[] separated = TrimItems(versionString.Split(SEPARATOR));

        // Trailing commas are tolerated because empty items are removed first.
        if (separated.Length != 2)
            return false;

        string label = separated[0];

        // invalid label, not a version file
        if (label != VERSION_LABEL)
            return false;

        int version = -1;
        if (!Int32.TryParse(separated[1], out version))
            return false;

        // Client outdated, news version greater than client implementation, we shut down the menu!
        if (version > CURRENT_VERSION)
        {
            isClientOutdated = true;
            return false;
        }

        return true;
    }

    // access to data using csv ids
    public string GetCellData(string id, string collumn)
    {
        int collumnIndex = Array.IndexOf(collumns, collumn);
        if (collumnIndex == -1)
            return "";

        string[] row;
        if(!rowsById.TryGetValue(id, out row))
            return "";

        return row[collumnIndex];
    }
}
