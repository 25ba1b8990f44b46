/*
 * Builds a landscape MigraDoc report of cloud service connectivity test results. CreateDocument
 * fills in the document info, then calls DefineStyles, CreatePage and FillContent in that order.
 * The order matters because FillContent writes into the title frame and tables that CreatePage
 * creates, and both use style names that DefineStyles registers. Results are grouped by status and
 * sorted by service name. Results with an IP go to a separate gateway table and all others go to
 * the URL table, and each table keeps its own running row number.
 */
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using PelsaVik.ArcFMConnectivityEvaluator.Converters;
using PelsaVik.ArcFMConnectivityEvaluator.Properties;
using PelsaVik.Client.Auth.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services
{
    /// <summary>
    /// Each CreateDocument call builds a new Document from the same snapshot of results and
    /// overwrites the document, frame and table fields.
    /// </summary>
    public class WebServiceReport
    {
        #region Class Variables

        // Some pre-defined styles
        private const string Table = "Table";

        /// <summary>
        /// These names are used both to register styles in DefineStyles and to apply them to
        /// paragraphs and tables, so both uses must stay in step.
        /// </summary>
        private const string Title = "Title";
        private const string SubTitle = "SubTitle";
        private const string Reference = "Reference";

        /// <summary>
        /// RGB colours for table borders, header row shading, failed status text and succeeded
        /// status text.
        /// </summary>
        private static readonly Color TableBorder = new Color(81, 125, 192);
        private static readonly Color TableBlue = new Color(235, 240, 249);
        private static readonly Color TableRed = new Color(220, 10, 10);
        private static readonly Color TableGreen = new Color(61, 205, 88);

        private readonly string _applicationName;
        private readonly IUserInfoProvider _userInfoProvider;
        private readonly IList<ICloudServiceTest> _testResults;

        /// <summary>
        /// These fields are set by CreateDocument and CreatePage and are null before then. _ipTable
        /// is only created when some result has a non-blank IP, which is the same condition under
        /// which FillContent calls AddIpRow.
        /// </summary>
        private Document _document;
        private TextFrame _titleFrame;
        private Table _table;
        private Table _ipTable;

        #endregion Class Variables

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="testResults"></param>
        /// <param name="applicationName"></param>
        /// <param name="userInfoProvider"></param>
        public WebServiceReport(IEnumerable<ICloudServiceTest> testResults, string applicationName, IUserInfoProvider userInfoProvider)
        {
            _applicationName = applicationName;
            _userInfoProvider = userInfoProvider;
            // ToList takes a snapshot, so the input is enumerated once even though CreateDocument
            // walks the results several times (Any, GroupBy). A null argument throws here.
            _testResults = testResults.ToList();
        }

        #endregion Constructor

        /// <summary>
        /// Returns the finished document model; rendering it to PDF or another format is up to the
        /// caller.
        /// </summary>
        public Document CreateDocument()
        {
            // Create a new MigraDoc document
            _document = new Document
            {
                Info =
                {
                    Title = $"{_applicationName} {Resources.WebServiceReport_Title}",
                    Subject = string.Format(Resources.WebServiceReport_Subject_Format, _applicationName),
                    Author = "Zallanex Electric"
                }
            };

            DefineStyles();

            // Uses the same non-whitespace IP test as FillContent's branch, so the IP table exists
            // exactly when rows will be added to it.
            CreatePage(_testResults.Any(tr => !string.IsNullOrWhiteSpace(tr.Service.IP)));

            FillContent();

            return _document;
        }

        private void DefineStyles()
        {
            // Get the predefined style Normal.
            _document.Styles["Normal"].Font.Name = "Segoe UI";

            // Tables
            var style = _document.Styles.AddStyle(Table, "Normal");
            style.Font.Name = "Segoe UI Semilight";
            style.Font.Size = 9;

            // Heading1
            var titleStyle = _document.Styles.AddStyle(Title, "Normal");
            titleStyle.Font.Name = "Segoe UI Semibold";
            titleStyle.Font.Size = 14;

            // Heading2
            var subTitleStyle = _document.Styles.AddStyle(SubTitle, "Normal");
            subTitleStyle.Font.Name = "Segoe UI Semibold";
            subTitleStyle.Font.Size = 9;

            var referenceStyle = _document.Styles.AddStyle(Reference, "Normal");
            referenceStyle.ParagraphFormat.SpaceBefore = "5mm";
            referenceStyle.ParagraphFormat.SpaceAfter = "5mm";
            referenceStyle.ParagraphFormat.TabStops.AddTabStop("10.5in", TabAlignment.Right);
        }

        private void CreatePage(bool createIPTable)
        {
            // Each MigraDoc document needs at least one section.
            var section = _document.AddSection();

            // The default setup is cloned so that the size and margin changes below apply only to
            // this section. An 8.5in height with an 11in width gives a landscape page.
            section.PageSetup = _document.DefaultPageSetup.Clone();
            section.PageSetup.PageHeight = "8.5in";
            section.PageSetup.PageWidth = "11in";

            section.PageSetup.TopMargin = "1in";
            section.PageSetup.LeftMargin = "0.5in";
            section.PageSetup.RightMargin = "0.5in";

            // With a separate first-page header, the logo and the user, machine and date lines
            // added to Headers.FirstPage appear only on page one.
            section.PageSetup.DifferentFirstPageHeaderFooter = true;

            // ??= registers the image source implementation only if none is set yet. The property
            // is static, so it is shared by every document, and it must be set before FromFile is
            // called.
            MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource.ImageSourceImpl ??= new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
            // The image path is resolved against the process working directory, not the assembly
            // location.
            var image = section.Headers.FirstPage.AddImage(MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource.FromFile(@"Resources//se_green.png"));
            image.Height = "0.75in";
            image.LockAspectRatio = true;
            image.RelativeVertical = RelativeVertical.Line;
            image.RelativeHorizontal = RelativeHorizontal.Margin;
            image.Top = ShapePosition.Top;
            image.Left = ShapePosition.Right;
            image.WrapFormat.Style = WrapStyle.Through;

            var paragraph = section.Headers.FirstPage.AddParagraph();
            paragraph.AddText(_userInfoProvider.User.DisplayName + " (" + _userInfoProvider.User.UserId + ")");
            paragraph.AddLineBreak();
            paragraph.AddText(Environment.MachineName);
            paragraph.AddLineBreak();
            // The "d" date field shows the short date format and is evaluated when the document is
            // rendered.
            paragraph.AddDateField("d");

            // The title frame is positioned absolutely, 1in from the top of the page and centred
            // across the full 11in width. It is filled later by FillContent.
            _titleFrame = section.AddTextFrame();
            _titleFrame.Height = "1in";
            _titleFrame.Width = "11in";
            _titleFrame.Left = ShapePosition.Center;
            _titleFrame.RelativeHorizontal = RelativeHorizontal.Page;
            _titleFrame.Top = "1in";
            _titleFrame.RelativeVertical = RelativeVertical.Page;

            // This empty paragraph, with exact 0.5in line spacing, acts as a vertical spacer below
            // the absolutely positioned title frame.
            var paragraph2 = section.AddParagraph();
            paragraph2.Format.LineSpacing = "0.5in";
            paragraph2.Format.LineSpacingRule = LineSpacingRule.Exactly;

            var paragraph3 = section.AddParagraph();
            paragraph3.Format.SpaceBefore = 0;
            paragraph3.Style = Reference;
            paragraph3.AddFormattedText(Resources.WebServiceReport_TestCases, TextFormat.Bold);

            _table = section.AddTable();
            _table.Style = Table;
            _table.Borders.Color = TableBorder;
            _table.Borders.Width = 0.25;
            _table.Borders.Left.Width = 0.5;
            _table.Borders.Right.Width = 0.5;
            _table.Rows.LeftIndent = 0;

            // Column 0 holds the row number, 1 the service name, 2 the URLs and 3 the status. The
            // widths total 0.30 + 2 + 5.75 + 2 = 10.05in.
            _table.AddColumn("0.30in");
            _table.AddColumn("2in");
            _table.AddColumn("5.75in");
            _table.AddColumn("2in");

            if (createIPTable)
            {
                // The IP table is added to the section after _table, so it renders below the URL
                // table even though its header row is built first.
                _ipTable = section.AddTable();
                _ipTable.Style = Table;
                _ipTable.Borders.Color = TableBorder;
                _ipTable.Borders.Width = 0.25;
                _ipTable.Borders.Left.Width = 0.5;
                _ipTable.Borders.Right.Width = 0.5;
                _ipTable.Rows.LeftIndent = 0;

                _ipTable.AddColumn("0.30in");
                _ipTable.AddColumn("2in");
                _ipTable.AddColumn("5.75in");
                _ipTable.AddColumn("2in");

                var rowIP = _ipTable.AddRow();
                // HeadingFormat repeats this row at the top of every page the table runs onto.
                rowIP.HeadingFormat = true;
                rowIP.Format.Alignment = ParagraphAlignment.Center;
                rowIP.Format.Font.Bold = true;
                rowIP.Shading.Color = TableBlue;
                // Only cells 1 and 2 get header text. Cell 3 has no heading, although data rows
                // put the status there.
                rowIP.Cells[1].AddParagraph(Resources.Label_GateWay);
                rowIP.Cells[1].Format.Alignment = ParagraphAlignment.Left;
                rowIP.Cells[2].AddParagraph(Resources.WebServiceReport_IP);
                rowIP.Cells[2].Format.Alignment = ParagraphAlignment.Left;
                rowIP.Cells[3].Format.Alignment = ParagraphAlignment.Left;
            }

            var row = _table.AddRow();
            row.HeadingFormat = true;
            row.Format.Alignment = ParagraphAlignment.Center;
            row.Format.Font.Bold = true;
            row.Shading.Color = TableBlue;
            row.Cells[1].AddParagraph(Resources.WebServiceReport_ServiceName);
            row.Cells[1].Format.Alignment = ParagraphAlignment.Left;
            row.Cells[2].AddParagraph(Resources.WebServiceReport_URL);
            row.Cells[2].Format.Alignment = ParagraphAlignment.Left;
            row.Cells[3].AddParagraph(Resources.WebServiceReport_TestStatus);
            row.Cells[3].Format.Alignment = ParagraphAlignment.Left;
        }

        private void FillContent()
        {
            //Page1 content
            var paragraph0 = _titleFrame.AddParagraph();
            paragraph0.Format.Alignment = ParagraphAlignment.Center;
            paragraph0.Style = Title;
            paragraph0.AddText(_applicationName ?? "");

            var paragraph = _titleFrame.AddParagraph();
            paragraph.Style = SubTitle;
            paragraph.Format.Alignment = ParagraphAlignment.Center;
            paragraph.AddText(Resources.WebServiceReport_Title);

            // Groups are ordered by the enum value of TestResultStatus, and rows within a group by
            // ServiceName. The effect is that all results of one status are listed together,
            // alphabetically.
            var grouped = _testResults.GroupBy(p => p.TestResultStatus)
                .OrderBy(p => p.Key);

            // Each table has its own counter starting at 1. For example, results A (no IP), B (IP)
            // and C (no IP) become rows 1 and 2 in the URL table and row 1 in the IP table.
            var rowNumber = 1;
            var ipCounter = 1;
            foreach (var group in grouped)
            {
                foreach (var testResult in group.OrderBy(p => p.ServiceName))
                {
                    if (string.IsNullOrWhiteSpace(testResult.Service.IP))
                    {
                        var row = _table.AddRow();

                        row.Cells[0].AddParagraph(rowNumber++.ToString());
                        row.Cells[1].AddParagraph(testResult.ServiceName).Format.Alignment = ParagraphAlignment.Left;

                        paragraph = row.Cells[2].AddParagraph();
                        paragraph.Format.Alignment = ParagraphAlignment.Left;
                        foreach (var testUri in testResult.ServiceUris)
                        {
                            // A line break is added only before the second and later URIs, so the
                            // cell never starts with a blank line. If the result has no URIs, the
                            // paragraph stays empty.
                            if (paragraph.Elements.Count > 0)
                                paragraph.AddLineBreak();
                            paragraph.AddText(testUri.ToString());
                        }

                        paragraph = row.Cells[3].AddParagraph(testResult.TestResultStatus.GetDisplayName());
                        paragraph.Format.Alignment = ParagraphAlignment.Left;
                        // Failed results are red with their message on the next line, succeeded
                        // results are green, and any other status keeps the default colour.
                        if (testResult.TestResultStatus == TestResultEnum.Failed)
                        {
                            paragraph.Format.Font.Color = TableRed;
                            paragraph.AddLineBreak();
                            paragraph.AddText(testResult.Message);
                        }
                        else if (testResult.TestResultStatus == TestResultEnum.Succeeded)
                        {
                            paragraph.Format.Font.Color = TableGreen;
                        }
                    }
                    else
                    {
                        // AddIpRow returns the incremented counter, so assigning it back keeps the
                        // IP table numbering continuous.
                        ipCounter = AddIpRow(ipCounter, testResult);
                    }
                }
            }
        }

        /// <summary>
        /// Needs _ipTable to have been created by CreatePage. Returns the next row number, so the
        /// caller must store the result to keep the numbering running.
        /// </summary>
        private int AddIpRow(int rowNumber, ICloudServiceTest test)
        {
            var row = _ipTable.AddRow();
            // The post-increment writes the current number into the cell and leaves rowNumber one
            // higher for the return value.
            row.Cells[0].AddParagraph(rowNumber++.ToString());
            row.Cells[1].AddParagraph(test.ServiceName).Format.Alignment = ParagraphAlignment.Left;

            var paragraph = row.Cells[2].AddParagraph();
            paragraph.Format.Alignment = ParagraphAlignment.Left;
            // The IP cell shows the service's IP string in place of the URI list used by the URL
            // table.
            paragraph.AddText(test.Service.IP);

            paragraph = row.Cells[3].AddParagraph(test.TestResultStatus.GetDisplayName());
            paragraph.Format.Alignment = ParagraphAlignment.Left;
            if (test.TestResultStatus == TestResultEnum.Failed)
            {
                paragraph.Format.Font.Color = TableRed;
                paragraph.AddLineBreak();
                paragraph.AddText(test.Message);
            }
            else if (test.TestResultStatus == TestResultEnum.Succeeded)
            {
                paragraph.Format.Font.Color = TableGreen;
            }

            // The returned value is the number for the next IP row, for example 2 after writing
            // row 1.
            return rowNumber;
        }
    }
}
