/*
 * A plain holder of six nullable strings with no logic of its own: index, table and friendly names
 * plus create, drop and check statement texts.
 */
using CALLAREL.CFEModel.Models;
#nullable enable
namespace CALLAREL.ElroDor.Repositories_EF
{
    internal class DisplayNameUniqueIndex
    {
        public string? IndexName { get; set; }
        public string? TableName { get; set; }
        public string? FriendlyName { get; set; }
        public string? CreateStatement { get; set; }
        public string? DropStatement { get; set; }        
        public string? CheckStatement { get; set; }
    }
}
