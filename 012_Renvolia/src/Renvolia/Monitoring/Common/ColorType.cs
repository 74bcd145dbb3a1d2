namespace Renvolia.Monitoring.Common
{
	/// <summary>
	/// Stores color mode values. Used on Geosite definition
	/// </summary>
	public enum ColorType
	{
		/// <summary>
		/// Values are implicit by position: all 0, bw 1, color 2, blank 3, monoColor 4, through
		/// colorLevel3 11. Inserting or reordering members changes every later number.
		/// </summary>
		all,
		bw,
		/// <summary>
		/// color is 2; the members after blank start at 4.
		/// </summary>
		color,

		/// <summary> Etat pour informer de "papier blanc" detecté</summary> 
		blank,

		#region Etats R2de lot pour les USB

		/// <summary> 
		/// Etat pour informer d'une couleur unique detectée
		/// N'informe rien sur la couleur :
		/// Utiliser monoColor lorsque l'on sait que le papier est noir.
		/// Utiliser bw lorsque l'on sait que le papier en blanc/noir.
		/// </summary>
		monoColor,
		/// <summary> 
		/// Etat pour remonter deux couleurs différentes.
		/// Couleurs détectées se trouvent dans la gamme du blanc/noir
		/// </summary>
		twoColors,
		/// <summary> 
		/// Etat pour remonter trois couleurs différentes
		/// Couleurs détectées se trouvent dans la gamme du blanc/noir
		/// </summary>
		threeColors,
		/// <summary> 
		/// Etat pour remonter quatre couleurs différentes.
		/// Couleurs détectées se trouvent dans la gamme du blanc/noir
		/// </summary>
		fourColors,

		/// <summary> 
		/// Etat pour une couleur détectée et une gamme du blanc/noir
		/// </summary>
		monoAndTwoColors,

		/// <summary> 
		/// Etat pour une couleur détectée Black et Level 1
		/// </summary>
		blackAndLevel1,

		/// <summary> 
		/// Etat pour deux couleurs détectées Color et Level 2.
		/// </summary>
		colorLevel2,

		/// <summary> 
		/// Etat pour deux couleurs détectées et une gamme du blanc/noir.
		/// </summary>
		colorLevel3,
		#endregion
	}
}
