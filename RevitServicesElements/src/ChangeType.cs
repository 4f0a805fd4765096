/*
 * Names two kinds of element change: deletion and modification.
 */
namespace RevitServices.Elements
{
    public enum ChangeType
    {
        /// <summary>
        /// Being first, Delete has value zero and is the enum's default.
        /// </summary>
        Delete,
        Modify
    }
}
