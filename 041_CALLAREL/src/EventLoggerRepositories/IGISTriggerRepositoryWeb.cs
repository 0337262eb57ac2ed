namespace CALLAREL.EventLoggerRepositories {
  /// <summary>
  /// The GIS trigger repository as the web app holds it.
  /// </summary>
  public interface IGISTriggerRepositoryWeb {
  }
}
