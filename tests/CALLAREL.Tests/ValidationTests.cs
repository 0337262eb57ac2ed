/*
 * Checks that StringValidator accepts text with spaces, '$' and a decimal point, and rejects
 * markup, reporting index 4, where '<' sits in "name<script>".
 */
using CALLAREL.Validation;
using Xunit;

namespace CALLAREL.Tests
{
    [Collection("SystemWeb")]
    public class ValidationTests
    {
        [Fact]
        public void StringValidatorRejectsMarkupAndAcceptsPlainText()
        {
            var validator = new StringValidator();

            Assert.True(validator.IsValidString("GPS $GPGGA 12.5", out _));
            Assert.False(validator.IsValidString("name<script>", out int index));
            Assert.Equal(4, index);
        }
    }
}
