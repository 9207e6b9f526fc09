using Dalvidex.Core;

namespace Dalvidex.Core;


/// <summary>
/// Rôle du record <see cref="LicenseResult"/>: <br></br>Résultat de la vérification de licence indiquant si l'app peut démarrer, 
/// accompagné d'un message à afficher, d'éventuelles informations de mise à jour et de l'indication d'un serveur injoignable ou d'un refus temporaire.
/// </summary>
/// <param name="Ok">Si oui ou non l'application peut démarrer.</param>
/// <param name="Message">Message à afficher à l'utilisateur (raison du refus, de l'ancien cache, etc.)</param>
/// <param name="Update">Une app qui doit être mise à jour ?</param>
/// <param name="Offline">Un mode hors ligne ?</param>
/// <param name="Temporary">Mode temporaire ?</param>
public sealed record LicenseResult(bool Ok, string Message, Update.Info? Update = null, bool Offline = false, bool Temporary = false) {
	/// <summary>
	/// Rôle de la méthode <see cref="Success"/> : <br></br>
	/// Créé un résultat réussi avec un message.
	/// </summary>
	/// <param name="message">Message à afficher à l'utilisateur lors du démarrage.</param>
	/// <returns>Un <see cref="LicenseResult"/> accepté, l'app peut démarrer.</returns>
	public static LicenseResult Success(string message) => new(Ok: true, Message: message);

	/// <summary>
	/// Rôle de la méthode <see cref="Failure"/>: <br></br>Créé un résultat refusé avec un message.
	/// </summary>
	/// <param name="message">Message à afficher à l'utilisateur (raison du refus)</param>
	/// <param name="update">Informations de mise à jour éventuelles</param>
	/// <returns>Un <see cref="LicenseResult"/> contenant les informations nécessaires à l'utilisateur.</returns>
	public static LicenseResult Failure(string message, Update.Info? update = null) => new(Ok: false, Message: message, update);

	/// <summary>
	/// Rôle de la méthode <see cref="Unreachable"/>: <br></br>Résultat refusé pour cause de serveur distant impossible à joindre. Indique à l'appelant qu'il peut basculer en mode hors ligne s'il dispose d'un cache valide.
	/// </summary>
	/// <param name="message">Message à afficher à l'utilisateur lors du démarrage</param>
	/// <returns>Un <see cref="LicenseResult"/> contenant les informations nécessaires pour passer en mode hors ligne</returns>
	public static LicenseResult Unreachable(string message) => new(Ok: false, Message: message, Offline: true);


	/// <summary>
	/// Rôle de la méthode <see cref="Later"/>: <br></br>Résultat refusé de manière temporaire. 
	/// Indique à l'appelant qu'une nouvelle tentative ultérieure est possible.
	/// </summary>
	/// <param name="message">Message demandant à l'utilisateur de relancer l'application plus tard.</param>
	/// <returns>Un <see cref="LicenseResult"/> refusé avec Temporary, sans Offline.</returns>
	public static LicenseResult Later(string message) => new(Ok: false, Message: message, Temporary: true);
}
