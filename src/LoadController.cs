/*
 * Subclass of SystemController whose Start hook is empty.
 */
using Newtonsoft.Json;

namespace V {
  public class LoadController : SystemController {
    public LoadController(GameObject g) : base(g) { }
    public override void Start()
    {
    }
  }
}
