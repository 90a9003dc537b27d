
/*
 * Marks a GameObject whose child keys the Keyboard gathers as one row.
 */
namespace V
{
    public class KeyboardRow : MonoBehaviour
    {
        public KeyboardRow(GameObject g) : base(g)
        {
        }
    }
}
