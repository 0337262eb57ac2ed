/*
 * A reference entry with an added abbreviation; Load fills the base fields and is the only way to
 * set Abbreviation.
 */
using CALLAREL.LORRAZO.DAL;

namespace CALLAREL.CFEModel.Models
{
    public class MocModel : RefModel
    {
        public string Abbreviation { get; private set; }

        public void Load(int id, string name, string description, string abbreviation)
        {
            base.Load(id, name, description);

            Abbreviation = abbreviation;
        }
    }
}
