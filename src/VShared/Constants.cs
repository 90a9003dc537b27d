/*
 * Shared constants: a startup shortcut name, prefixes for image, injectee and injector buffers, a
 * test app name, a paste event token and the circular buffer's node count and size.
 */
namespace VShared {
  public static class Constants {
    public const string startUpShortcut = "V.lnk";

    public const string IMAGE_BUFFER_PREFIX = "VImage-";
    public const string INJECTEE_BUFFER_PREFIX = "VInjectee-";
    public const string INJECTOR_BUFFER_PREFIX = "VInjector-";
    public const string TEST_APP_NAME = "V_Test_Island";
    public const string PASTE_EVENT = "{v-event-paste}";

    public const int CIRCULAR_BUFFER_NODE_COUNT = 64;
    public const int CIRCULAR_BUFFER_NODE_SIZE = 4096;
  }
}
