/*
 * Checks that AnnotationReader reads property values of DataAnnotations attributes off a model's
 * properties and reports whether an attribute is present. It also checks that a missing property
 * or a missing attribute gives the default value. The models are private nested types built only
 * for these reads.
 */
using System.ComponentModel.DataAnnotations;
using Xunit;

namespace Thinktecture.UIAnnotations.Tests
{
    public class AnnotationReaderTests
    {
        private class BaseModel
        {
            [Required]
            public virtual string Inherited { get; set; }
        }

        /// <summary>
        /// Model overrides Inherited without repeating [Required], so the lookup has to reach the
        /// base declaration, which Attribute.GetCustomAttribute with inherit set to true follows
        /// for overridden properties.
        /// </summary>
        private class Model : BaseModel
        {
            [Editable(false)]
            [StringLength(20)]
            [DisplayFormat(DataFormatString = "{0:d}", NullDisplayText = "(none)")]
            [Display(Description = "The day it happened")]
            public string Annotated { get; set; }

            public string Plain { get; set; }

            public override string Inherited { get; set; }
        }

        [Fact]
        public void ReadsEachAnnotationThatTheControlsUse_AndDefaultsWhereThereIsNone()
        {
            // Nullable value types let an absent attribute come back as null instead of false or
            // 0, which the last four asserts rely on.
            Assert.Equal(false, AnnotationReader.GetAttributeValue<EditableAttribute, bool?>(typeof(Model), "Annotated", "AllowEdit"));
            Assert.Equal(20, AnnotationReader.GetAttributeValue<StringLengthAttribute, int?>(typeof(Model), "Annotated", "MaximumLength"));
            Assert.Equal("{0:d}", AnnotationReader.GetAttributeValue<DisplayFormatAttribute, string>(typeof(Model), "Annotated", "DataFormatString"));
            Assert.Equal("(none)", AnnotationReader.GetAttributeValue<DisplayFormatAttribute, string>(typeof(Model), "Annotated", "NullDisplayText"));
            Assert.Equal("The day it happened", AnnotationReader.GetAttributeValue<DisplayAttribute, string>(typeof(Model), "Annotated", "Description"));
            Assert.True(AnnotationReader.GetAttributeExists<RequiredAttribute>(typeof(Model), "Inherited"));

            Assert.Null(AnnotationReader.GetAttributeValue<EditableAttribute, bool?>(typeof(Model), "Plain", "AllowEdit"));
            // "Missing" names no property, so GetProperty returns null and the reader returns
            // default(int?) instead of throwing.
            Assert.Null(AnnotationReader.GetAttributeValue<StringLengthAttribute, int?>(typeof(Model), "Missing", "MaximumLength"));
            Assert.False(AnnotationReader.GetAttributeExists<RequiredAttribute>(typeof(Model), "Plain"));
            Assert.False(AnnotationReader.GetAttributeExists<RequiredAttribute>(typeof(Model), "Missing"));
        }
    }
}
