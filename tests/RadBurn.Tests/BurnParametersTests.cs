using RadBurn.Models;

namespace RadBurn.Tests;

/// <summary>Job 1: the fenvazoburn:// link that starts the program.</summary>
public class BurnParametersTests
{
    private static BurnParameters? Parse(string link) => BurnParameters.TryParse(new Uri(link));

    [Fact]
    public void FullLinkGivesEveryFieldAndTheBuiltLabel()
    {
        // The download url arrives percent-encoded inside the query.
        var p = Parse("fenvazoburn://burn?url=https%3A%2F%2Fpacs.test%2Fstudy.zip%3Fid%3D7" +
                      "&patient=Smith%5EJohn&accession=12345&modality=CT&date=20250101&description=Head%20CT");

        Assert.NotNull(p);
        Assert.Equal("https://pacs.test/study.zip?id=7", p.DownloadUrl);
        Assert.Equal("Smith^John", p.PatientName);
        Assert.Equal("12345", p.AccessionNumber);
        Assert.Equal("CT", p.Modality);
        Assert.Equal("20250101", p.StudyDate);
        Assert.Equal("Head CT", p.StudyDescription);
        Assert.Equal(1, p.ExamCount);
        Assert.Equal("CT_SMITH_12345", p.DiscLabel);
    }

    /// <summary>
    /// %252F decodes once to %2F, so the download url keeps its own encoding.
    /// </summary>
    [Fact]
    public void UrlIsDecodedOnceSoItsOwnEncodingStays() =>
        Assert.Equal("https://pacs.test/get?id=A%2FB&name=Head%20CT",
            Parse("fenvazoburn://burn?url=https%3A%2F%2Fpacs.test%2Fget%3Fid%3DA%252FB%26name%3DHead%2520CT")!.DownloadUrl);

    /// <summary>
    /// Built labels are expected as MODALITY_SURNAME_ACCESSION in upper case, with the surname
    /// ending at '^' or ','. A given label has spaces turned into '_' and other characters dropped.
    /// An empty result becomes DICOM.
    /// </summary>
    [Theory]
    [InlineData("modality=MR&patient=Doe,%20Jane&accession=A-1", "MR_DOE_A-1")]
    [InlineData("modality=&patient=&accession=", "DICOM")]
    [InlineData("modality=CT&label=my%20disc!!", "MY_DISC")]
    [InlineData("modality=CT&label=!!!", "DICOM")]
    public void LabelIsGivenOrBuiltAndSanitized(string fields, string label) =>
        Assert.Equal(label, Parse($"fenvazoburn://burn?url=http%3A%2F%2Fh%2Fz.zip&{fields}")!.DiscLabel);

    /// <summary>
    /// A different scheme, a missing url or a url of only whitespace each give null.
    /// </summary>
    [Theory]
    [InlineData("https://burn?url=http%3A%2F%2Fh%2Fz.zip")]
    [InlineData("fenvazoburn://burn?patient=Smith")]
    [InlineData("fenvazoburn://burn?url=%20")]
    public void LinkOfAnotherSchemeOrWithoutUrlGivesNull(string link) => Assert.Null(Parse(link));

    /// <summary>
    /// A count of zero, one that isn't a number, or none at all gives 1.
    /// </summary>
    [Theory]
    [InlineData("&exams=3", 3)]
    [InlineData("&exams=0", 1)]
    [InlineData("&exams=many", 1)]
    [InlineData("", 1)]
    public void ExamCountIsPositiveOrOne(string exams, int count) =>
        Assert.Equal(count, Parse($"fenvazoburn://burn?url=http%3A%2F%2Fh%2Fz.zip{exams}")!.ExamCount);
}
