/*
 * A reference entry that adds a short character code to the base id, name and description. Load
 * sets all four in a single call.
 */
namespace CALLAREL.CFEModel.Models
{
    public class AsciiCharacterModel : RefModel
    {
        #region Class Properties

        public short CharAsciiCode { get; private set; }

        #endregion
        #region Class Methods

        public void Load(int id, string name, string description, short charAsciiCode)
        {
            this.Load(id, name, description);
            this.CharAsciiCode = charAsciiCode;
        }

        #endregion
    }
}
