using System.Linq;
using System.Web;

namespace RadBurn.Models;

/// <summary>
/// Parameters parsed from the fenvazoburn:// URL.
/// Example: fenvazoburn://burn?url=https%3A%2F%2F...&modality=CT&patient=Smith%5EJohn&accession=12345&date=20250101
/// 
/// The disc label is built as: MODALITY_LASTNAME_ACCESSION (e.g., CT_SMITH_12345).
/// Falls back to "DICOM" when fields are missing or invalid.
/// </summary>
public sealed record BurnParameters
{
    public required string DownloadUrl { get; init; } = "";
    public required string DiscLabel { get; init; } = "DICOM";
    public string PatientName { get; init; } = "";
    public string AccessionNumber { get; init; } = "";
    public string StudyDate { get; init; } = "";
    public string Modality { get; init; } = "";
    public string StudyDescription { get; init; } = "";
    public int ExamCount { get; init; } = 1;

    /// <summary>
    /// Returns null when the scheme is not fenvazoburn or the url parameter is missing or blank.
    /// All other parameters are optional.
    /// </summary>
    public static BurnParameters? TryParse(Uri uri)
    {
        if (!uri.Scheme.Equals("fenvazoburn", StringComparison.OrdinalIgnoreCase))
            return null;

        var q = HttpUtility.ParseQueryString(uri.Query);
        var rawUrl = q["url"];

        if (string.IsNullOrWhiteSpace(rawUrl))
            return null;

        var modality = q["modality"] ?? "";
        var patientName = q["patient"] ?? "";
        var accession = q["accession"] ?? "";
        var providedLabel = q["label"];

        // An explicit label overrides the built one but is sanitized the same way, e.g. "my disc!"
        // becomes "MY_DISC".
        var label = !string.IsNullOrWhiteSpace(providedLabel)
            ? Sanitize(providedLabel)
            : BuildDiscLabel(modality, patientName, accession);

        // Sanitizing can reduce a provided label such as "!!!" to empty, so this fallback is still
        // needed.
        if (string.IsNullOrEmpty(label))
            label = "DICOM";

        var examCount = 1;
        // Zero, negative or non-numeric exams values keep the default of 1.
        if (int.TryParse(q["exams"], out var parsedCount) && parsedCount > 0)
            examCount = parsedCount;

        return new BurnParameters
        {
            DownloadUrl = rawUrl,
            DiscLabel = label,
            PatientName = patientName,
            AccessionNumber = accession,
            StudyDate = q["date"] ?? "",
            Modality = modality,
            StudyDescription = q["description"] ?? "",
            ExamCount = examCount
        };
    }

    /// <summary>
    /// Builds disc label from modality, patient last name, and accession number.
    /// Format: MODALITY_LASTNAME_ACCESSION (e.g., CT_SMITH_12345)
    /// Falls back to "DICOM" if all components are empty after sanitization.
    /// </summary>
    private static string BuildDiscLabel(
        string modality,
        string patientName,
        string accession)
    {
        var lastName = ExtractLastName(patientName);

        // Empty parts are dropped so a missing field leaves no doubled or edge underscore, e.g.
        // "CT", no patient, "123" gives "CT_123".
        var parts = new[]
            {
                Sanitize(modality),
                Sanitize(lastName),
                Sanitize(accession)
            }
            .Where(s => !string.IsNullOrEmpty(s));

        var label = string.Join("_", parts);
        return string.IsNullOrEmpty(label) ? "DICOM" : label;
    }

    /// <summary>
    /// Extracts last name from PatientName value. Handles "Last^First" and "Last, First" formats.
    /// </summary>
    private static string ExtractLastName(string patientName)
    {
        if (string.IsNullOrWhiteSpace(patientName))
            return "";

        // Caret is checked before comma, so "Smith^John, Jr" yields "Smith".
        var caretIdx = patientName.IndexOf('^');
        if (caretIdx >= 0)
            return patientName[..caretIdx].Trim();

        var commaIdx = patientName.IndexOf(',');
        if (commaIdx >= 0)
            return patientName[..commaIdx].Trim();

        return patientName.Trim();
    }

    /// <summary>Cleans a string for disc label: uppercase alphanumeric, underscores, hyphens only.</summary>
    private static string Sanitize(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "";

        // char.IsLetterOrDigit also accepts non-ASCII letters, so "Müller" becomes "MÜLLER".
        var clean = new string(s.ToUpperInvariant()
            .Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_')
            .ToArray());

        // Collapses runs left by replaced characters, e.g. "A / B" becomes "A___B", then "A__B",
        // then "A_B".
        while (clean.Contains("__"))
            clean = clean.Replace("__", "_");

        // Only underscores are trimmed from the ends. Hyphens stay.
        return clean.Trim('_');
    }
}
