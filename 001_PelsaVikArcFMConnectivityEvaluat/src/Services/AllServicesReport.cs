/*
 * Builds a landscape MigraDoc document that lists web services grouped by application, with one
 * table per application. CreateDocument runs the steps in a fixed order. DefineStyles registers
 * the named styles that later paragraphs and tables use. CreatePage then adds the single section
 * with the first-page header, the title frame and the connection notes. CreateTable and
 * FillContent run once per application, appending a heading, a table and its rows to that same
 * section. The section, current table and title frame are kept in fields so these steps can share
 * them, so a table must be created before its rows are filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using PelsaVik.ArcFMConnectivityEvaluator.Models;
using PelsaVik.Client.Auth.Contracts;
using Paragraph = MigraDocCore.DocumentObjectModel.Paragraph;
using Resources = PelsaVik.ArcFMConnectivityEvaluator.Properties.Resources;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services
{
    internal class AllServicesReport
    {
        /// <summary>
        /// Each style name equals its own identifier through nameof. Paragraphs and tables select
        /// styles by these strings, so DefineStyles must run before any of them is assigned.
        /// </summary>
        private const string Table = nameof(Table);
        private const string Title = nameof(Title);
        private const string SubTitle = nameof(SubTitle);
        private const string Reference = nameof(Reference);
        /// <summary>
        /// RGB colours for the table borders and for the shading of each table's heading row.
        /// </summary>
        private static readonly Color TableBorder = new Color(81, 125, 192);
        private static readonly Color TableBlue = new Color(235, 240, 249);

        private readonly IUserInfoProvider _userInfoProvider;
        private readonly IEnumerable<ServiceDetail> _items;
        private Document _document;
        private TextFrame _titleFrame;
        private Table _table;
        private Section _section;
        /// <summary>
        /// May be null, in which case CreatePage leaves out the outgoing-address line.
        /// </summary>
        private IEnumerable<string> _outgoingIpAddress;

        public AllServicesReport(IUserInfoProvider userInfoProvider, IEnumerable<ServiceDetail> items, IEnumerable<string> outgoingIPAddress)
        {
            _userInfoProvider = userInfoProvider;
            _items = items;
            _outgoingIpAddress = outgoingIPAddress;
        }

        public Document CreateDocument()
        {
            _document = new Document
            {
                Info = { Title = Resources.ServiceDisplayName_AllServices, Subject = "Web Service Report", Author = "Zallanex Electric" }
            };

            DefineStyles();

            // Services are grouped by ApplicationName and the groups are sorted by that key, so
            // each application gets one table and the tables appear in key order.
            var groups = _items.GroupBy(s => s.ApplicationName).OrderBy(s=>s.Key);

            // The page, header and introduction are added once, before any table, so every table
            // follows them in the same section.
            CreatePage();

            foreach (var group in groups)
            {
                CreateTable(group.Key);

                FillContent(group);
            }

            return _document;
        }
        
        private void DefineStyles()
        {
            _document.Styles["Normal"].Font.Name = "Segoe UI";

            var table = _document.Styles.AddStyle(Table, "Normal");
            table.Font.Name = "Segoe UI Semilight";
            table.Font.Size = 9.0;

            var title = _document.Styles.AddStyle(Title, "Normal");
            title.Font.Name = "Segoe UI Semibold";
            title.Font.Size = 14.0;

            var subTitle = _document.Styles.AddStyle(SubTitle, "Normal");
            subTitle.Font.Name = "Segoe UI Semibold";
            subTitle.Font.Size = 9.0;

            var reference = _document.Styles.AddStyle(Reference, "Normal");
            reference.ParagraphFormat.SpaceBefore = "5mm";
            reference.ParagraphFormat.SpaceAfter = "5mm";
            // Right-aligned tab stop at 10.5in for text in the Reference style, which each
            // application heading uses.
            reference.ParagraphFormat.TabStops.AddTabStop("10.5in", TabAlignment.Right);
        }
        
        private void CreatePage()
        {
            _section = _document.AddSection();

            // The section gets its own copy of the default page setup and is then set to 11in wide
            // by 8.5in high, a landscape page. With 0.5in side margins the body is 10in wide,
            // which fits the 7.75in of table columns.
            _section.PageSetup = _document.DefaultPageSetup.Clone();
            _section.PageSetup.PageHeight = "8.5in";
            _section.PageSetup.PageWidth = "11in";
            _section.PageSetup.TopMargin = "1in";
            _section.PageSetup.LeftMargin = "0.5in";
            _section.PageSetup.RightMargin = "0.5in";
            // The logo and user details go into the first-page header, so only the first page
            // shows them.
            _section.PageSetup.DifferentFirstPageHeaderFooter = true;

            // The image loader is a static setting that is assigned only when none is set yet, and
            // it is put in place before the logo is loaded below.
            MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource.ImageSourceImpl ??= new PdfSharpCore.Utils.ImageSharpImageSource<SixLabors.ImageSharp.PixelFormats.Rgba32>();
            // The logo path is relative, so it is resolved against the process's current
            // directory.
            var image = _section.Headers.FirstPage.AddImage(MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource.FromFile(@"Resources//se_green.png"));
            image.Height = "0.75in";
            image.LockAspectRatio = true;
            image.RelativeVertical = RelativeVertical.Line;
            image.RelativeHorizontal = RelativeHorizontal.Margin;
            image.Top = ShapePosition.Top;
            image.Left = ShapePosition.Right;
            image.WrapFormat.Style = WrapStyle.Through;

            var paragraph = _section.Headers.FirstPage.AddParagraph();
            
            paragraph.AddText($"{_userInfoProvider.User.DisplayName} ({_userInfoProvider.User.UserId})");
            paragraph.AddLineBreak();
            paragraph.AddText(System.Environment.MachineName);
            paragraph.AddLineBreak();
            // A date field with format d, the short date pattern, which is filled in when the
            // document is rendered.
            paragraph.AddDateField("d");

            // The title frame is placed against the page rather than the margins: it is 11in wide,
            // centred, and 1in from the top edge, so it spans the side margins.
            _titleFrame = _section.AddTextFrame();
            _titleFrame.Height = "1.0in";
            _titleFrame.Width = "11.0in";
            _titleFrame.Left = ShapePosition.Center;
            _titleFrame.RelativeHorizontal = RelativeHorizontal.Page;
            _titleFrame.Top = "1.0in";
            _titleFrame.RelativeVertical = RelativeVertical.Page;

            var p1 = _titleFrame.AddParagraph();
            p1.Format.Alignment = ParagraphAlignment.Center;
            p1.Style = Title;
            p1.AddText(Resources.ServiceDisplayName_AllServices);

            var p2 = _titleFrame.AddParagraph();
            p2.Style = SubTitle;
            p2.Format.Alignment = ParagraphAlignment.Center;
            p2.AddText(Resources.WebServiceReport_Title);

            _titleFrame = _section.AddTextFrame();

            var paragraph1 = _section.AddParagraph();
            paragraph1.Format.Alignment = ParagraphAlignment.Left;
            paragraph1.AddText(Resources.AllServicesReport_URLInfo);
            paragraph1.AddLineBreak();
            paragraph1.AddText(Resources.AllServicesReport_ServiceBusInfo);
            paragraph1.AddLineBreak();
            paragraph1.AddText(Resources.AllServicesReport_HTTPInfo);
            paragraph1.AddLineBreak();
            paragraph1.AddText(Resources.AllServicesReport_TCPInfo);
            paragraph1.AddLineBreak();
            paragraph1.AddText(Resources.AllServicesReport_AMQPWebsocketInfo);
            paragraph1.AddLineBreak();
            paragraph1.AddText(Resources.AllServicesReport_AMQPOutbound);

            // When there are no outgoing addresses the last line is left out. An empty sequence
            // still adds the line, with an empty list inside the formatted text.
            if (_outgoingIpAddress != null)
            {
                paragraph1.AddLineBreak();
                paragraph1.AddText(string.Format(Resources.ArcFMServicesAbout, string.Join(", ", _outgoingIpAddress)));
            }
        }

        private void CreateTable(string key)
        {
            // An empty paragraph with an exact 0.5in line height, used as fixed vertical space
            // before each application heading.
            var p = _section.AddParagraph();
            p.Format.LineSpacing = "0.5in";
            p.Format.LineSpacingRule = LineSpacingRule.Exactly;

            var p1 = _section.AddParagraph();
            p1.Format.SpaceBefore = 0;
            p1.Format.SpaceAfter = 0.3;
            p1.Style = Reference;
            p1.AddFormattedText(key, TextFormat.Bold);

            _table = _section.AddTable();
            _table.Style = Table;
            _table.Borders.Color = TableBorder;
            _table.Borders.Width = 0.25;
            _table.Borders.Left.Width = 0.5;
            _table.Borders.Right.Width = 0.5;
            _table.Rows.LeftIndent = 0;

            // Three columns of 0.25in, 1.75in and 5.75in hold the row number, the service name and
            // the URLs, for 7.75in in all.
            _table.AddColumn("0.25in");
            _table.AddColumn("1.75in");
            _table.AddColumn("5.75in");

            var row = _table.AddRow();
            // HeadingFormat makes this row repeat at the top of each page the table continues
            // onto. The row is centred, but the name and URL headers are reset to left, and the
            // first header cell stays empty above the row numbers.
            row.HeadingFormat = true;
            row.Format.Alignment = ParagraphAlignment.Center;
            row.Format.Font.Bold = true;
            row.Shading.Color = TableBlue;
            row.Cells[1].AddParagraph(Resources.WebServiceReport_ServiceName);
            row.Cells[1].Format.Alignment = ParagraphAlignment.Left;
            row.Cells[2].AddParagraph(Resources.WebServiceReport_URL);
            row.Cells[2].Format.Alignment = ParagraphAlignment.Left;
        }

        private void FillContent(IGrouping<string, ServiceDetail> app)
        {
            Paragraph paragraph = _titleFrame.AddParagraph();
            var groups = app.GroupBy(s => s.ApplicationName).OrderBy(s => s.Key);
            // Row numbers start at 1 on every call, so each application's table is numbered on its
            // own.
            var i = 1;

            foreach (var grp in groups)
            {
                // Within an application, services are listed in Name order and each service
                // becomes one row.
                foreach (ServiceDetail serviceDetail in grp.OrderBy(p => p.Name))
                {
                    Row row = _table.AddRow();

                    Cell cell1 = row.Cells[0];
                    cell1.AddParagraph(i++.ToString());

                    Cell cell2 = row.Cells[1];
                    cell2.AddParagraph(serviceDetail.Name).Format.Alignment = ParagraphAlignment.Left;

                    Cell cell3 = row.Cells[2];
                    paragraph = cell3.AddParagraph();
                    paragraph.Format.Alignment = ParagraphAlignment.Left;

                    // A null Urls leaves the URL cell empty; all URLs of one service go into the
                    // same paragraph, one to a line.
                    foreach (var uri in serviceDetail.Urls?? Enumerable.Empty<Uri>())
                    {
                        // For example, two URLs give the first URL, a line break, then the second
                        // URL; this check keeps a break from coming before the first one.
                        if (paragraph.Elements.Count > 0)
                            paragraph.AddLineBreak();
                        paragraph.AddText(uri.ToString());
                    }
                }
            }
        }
    }
}
