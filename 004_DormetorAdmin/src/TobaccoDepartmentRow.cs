namespace Dormetor.Admin
{
    /// <summary>
    /// A Tobacco Department mapper row: the department and its default manufacturer.
    /// </summary>
    public sealed class TobaccoDepartmentRow
    {
        /// <summary>
        /// One row per department.
        /// </summary>
        public int DepartmentId { get; set; }

        public string DepartmentName { get; set; } = string.Empty;

        /// <summary>
        /// Null when the department has no default manufacturer.
        /// </summary>
        public string? DefaultManufacturer { get; set; }
    }
}
