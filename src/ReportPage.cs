namespace CompanyGym
{
    // Periods and People are the pager sizes (completed expedition days + total;
    // crew + each contributor).
    internal sealed class ReportPage
    {
        /// <summary>
        /// Cards stays null when Empty is set.
        /// </summary>
        public string Scope, Empty;
        public float SlideSuccess;
        public ReportCard[] Cards;
        /// <summary>
        /// Both start at 1 so an empty book still has one page.
        /// </summary>
        public int Periods = 1, People = 1;
    }

    internal sealed class ReportCard
    {
        public string Title, Value, Detail;
        public ReportCard(string title, string value, string detail)
        {
            Title = title; Value = value; Detail = detail;
        }
    }
}
