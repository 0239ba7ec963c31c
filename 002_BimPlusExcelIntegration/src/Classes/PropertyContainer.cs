/*
 * Maps each issue property name from the rights, lowercased, to its allowed enum values or null;
 * ImportIssues reads it to unlock cells and build drop-downs.
 */
using BimPlus.Sdk.Data.UserAdministration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BimPlusExcelIntegration.Classes
{
    public class PropertyContainer : Dictionary<string, List<string>>
    {
        public PropertyContainer(DtoIssueRights rights)
        {
            foreach (DtoIssueProperty p in rights.Properties)
            {
                Add(p.Name.ToLowerInvariant(), p.EnumValues?.ToList());
            }
        }
    }
}
