/*
 * Note data: key, subject and text, creator and last-modifier codes, names and image ids, and
 * dates with separate display-time values. The two image properties are read-only, while their
 * UUId strings can be set. IsExternalNote is a nullable bool, so null stays distinct from false.
 */
using System;

namespace Dorveren.MobileX.Common.Interfaces
{
    public interface INoteModel
    {
        string Pk { get; set; }         
        string CreatedByCode { get; set; }              
        string CreatedByName { get; set; }  
        DateTime? CreationDate { get; set; }    
        string LastModifiedByCode { get; set; } 
        string LastModifiedByName { get; set; } 
        DateTime? LastModificationDate { get; set; }
        string Text { get; set; }       
        string Subject { get; set; }
        string CreatedByImageStandardUUId { get; set; }
        string LastModifiedByImageStandardUUId { get; set; }
        DateTime? CreationDateDisplayTime { get; set; }
        DateTime? LastModificationDateDisplayTime { get; set; }
        ImageDefinition CreatedByImage { get; }
        ImageDefinition LastModifiedByImage { get; }

        bool? IsExternalNote { get; set; }
    }
}
