namespace GALVITEC {
  /// <summary>
  /// How a GuiObject draws its text on each spinner tick (see GuiObject.GenerateString).
  /// </summary>
  internal enum AnimationMode {
    Static,
    Spinner,
    SpinnerOnly,
    Dots,
    Percent
  }
}
