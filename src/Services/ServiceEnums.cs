namespace DeskProfiles.Services;

/// <summary>Compte présent ou non dans la session d'un profil. Unknown d'abord : un profil
/// neuf n'est pas encore jugé.</summary>
public enum SignInState { Unknown, SignedIn, SignedOut }

/// <summary>Cause d'un refus de lancement (voir MainViewModel.LaunchFailureMessageKey).</summary>
public enum LaunchFailureKind
{
    StartFailed,
    AppNotFound,
    DataDirFailed,
    PackageUpdating,
    PackageNeedsRepair,
    PackageLockedNeedsReboot,
    // L'instance n'a pas reçu le CODEX_HOME du profil et la route B a échoué aussi.
    IsolationNotApplied,
}

/// <summary>Route par laquelle un profil a été lancé : AUMID nue (profil de base), AUMID avec
/// variables HKCU (route A), ou ChatGPT.exe direct (route B).</summary>
public enum LaunchRoute { AumidPlain, AumidHkcu, CreateProcess }

/// <summary>Rôle d'un processus ChatGPT : fenêtre principale, auxiliaire, ou hors sujet.</summary>
public enum ProcessKind { Main, Helper, Excluded }

/// <summary>Ce qui empêche le paquet de démarrer. None d'abord : un paquet sain ne le fixe pas.</summary>
public enum PackageBlockKind { None, Servicing, NeedsRepair }
