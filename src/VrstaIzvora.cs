/*
 * Enumerates backup source kinds: three database engines, plus folders and files.
 */
namespace EsBackup;

public enum VrstaIzvora { SqlServer, SQLite, MySQL, FolderiIFajlovi }
