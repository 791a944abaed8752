using System.ComponentModel.DataAnnotations;

namespace RLP_XMLAuswerter
{
    /// <summary>
    /// One key/value pair in Properties. Nothing in Program checks these attributes before upload.
    /// </summary>
    public class OperationPropertyModel
    {
        /// <summary>
        /// Schlüssel oder auch Platzhalter genannt, der im Server/FSManager verwendet wird.
        /// </summary>
        [Required]
        [MaxLength(255)]
        public string Key { get; set; }

        /// <summary>
        /// Wert, der im Server/FSManager verwendet wird.
        /// </summary>
        [MaxLength(255)]
        public string Value { get; set; }
    }
}
