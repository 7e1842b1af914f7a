namespace Dorridex.Installer;

/// <summary>Режим работы этого запуска.</summary>
public enum Mode { Auto, Install, Maintain, Update, Uninstall }
