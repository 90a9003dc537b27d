/*
 * On Start, writes its GameObject's hierarchy to a fixed JSON path.
 */
using Newtonsoft.Json;

namespace V {
  public class SaveController : SystemController
  {
    public SaveController(GameObject g) : base(g) { }
    public override void Start() {
      WriteTo(@"Assets\Resources\v-system.json");
    }
  }
}
