namespace PriviLia.Models
{
    /// <summary>
    /// One FAQ entry: the question shown in the list and the answer (simple markup) shown on its
    /// detail page.
    /// </summary>
    public class ApplicationInfo
    {
        public string Title { get; set; }

        public string Info { get; set; }
    }
}
