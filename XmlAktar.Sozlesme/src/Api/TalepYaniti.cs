/*
 * Reply record holding one integer Id returned by the server.
 */
namespace XmlAktar.Sozlesme.Api;

public record TalepYaniti(int Id);
