/*
 * Batch Register result: one DirectoryResponse per package, in order.
 */
using System.Collections.Generic;

namespace UserDirectoryRPC
{
    public class IsysDirectoryResponseBasket
    {
        public List<DirectoryResponse> Responses { get; set; } = new List<DirectoryResponse>();
    }
}
