/*
 * Three marks; None, being zero, is the default value.
 */
namespace CylaRex.CaldeLix.Scenes;

public enum GalleryMark { None, Right, Wrong }
