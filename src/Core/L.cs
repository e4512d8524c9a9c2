/*
 * Holds all the program's interface text in Arabic, English and French, and returns the version
 * for the current language. Each key maps to a three-element array. T picks the element indexed by
 * Lang, and F passes that text to string.Format for keys with {0}/{1} placeholders. Lang is shared
 * mutable state read on every lookup, so setting it changes what all later calls return.
 */
using System.Collections.Generic;

namespace SyreDor.Core;

/// <summary>
/// اللغات الثلاث (العربية والإنجليزية والفرنسية) والعربية هي الافتراضية.
/// </summary>
public static class L
{
    /// <summary>
    /// Any value other than "en" or "fr" makes T return element 0, so an unrecognised code such as
    /// "de" yields Arabic text. Rtl is false for such a code, though, because it checks for "ar"
    /// exactly.
    /// </summary>
    public static string Lang = "ar";
    /// <summary>
    /// Recomputed on each read, so it follows the current Lang. The comparison is ordinal and
    /// case-sensitive, so "AR" gives false.
    /// </summary>
    public static bool Rtl => Lang == "ar";

    // ترتيب الترجمات: ar, en, fr.
    private static readonly Dictionary<string, string[]> S = new()
    {
        ["publisher"] = new[] { "برمجة وادي الأرز لتقنية المعلومات — الإصدار 1", "By Cedar Vale Information Technology — Version 1", "Par Cedar Vale Technologies de l'information — Version 1" },
        ["tagline"]   = new[] { "بيئة أندرويد خفيفة على ويندوز", "Light Android environment for Windows", "Environnement Android léger pour Windows" },
        ["about"]     = new[] { "عن المبرمج", "About the developer", "À propos du développeur" },
        // القائمة والأزرار
        ["settings"]  = new[] { "الإعدادات", "Settings", "Paramètres" },
        ["devices"]   = new[] { "الأجهزة", "Devices", "Appareils" },
        ["start"]     = new[] { "تشغيل", "Start", "Démarrer" },
        ["stop"]      = new[] { "إيقاف", "Stop", "Arrêter" },
        ["newDevice"] = new[] { "جهاز جديد", "New device", "Nouvel appareil" },
        ["delete"]    = new[] { "حذف", "Delete", "Supprimer" },
        ["mirror"]    = new[] { "عرض شاشة الهاتف", "Mirror phone screen", "Afficher l'écran du téléphone" },
        ["refresh"]   = new[] { "تحديث", "Refresh", "Actualiser" },
        ["profile"]   = new[] { "وضع الأداء", "Performance mode", "Mode de performance" },
        ["p_lite"]    = new[] { "خفيف — 1.5 جيجابايت، نواتان", "Light — 1.5 GB, 2 cores", "Léger — 1,5 Go, 2 cœurs" },
        ["p_balanced"] = new[] { "متوازن — 2 جيجابايت، نواتان", "Balanced — 2 GB, 2 cores", "Équilibré — 2 Go, 2 cœurs" },
        ["p_performance"] = new[] { "أداء عالٍ — 3 جيجابايت، 4 أنوية", "Performance — 3 GB, 4 cores", "Performance — 3 Go, 4 cœurs" },
        // حالات الأجهزة
        ["st_running"] = new[] { "يعمل", "Running", "En marche" },
        ["st_booting"] = new[] { "يقلع…", "Booting…", "Démarrage…" },
        ["st_stopped"] = new[] { "متوقف", "Stopped", "Arrêté" },
        ["st_phone"]   = new[] { "هاتف متصل", "Connected phone", "Téléphone connecté" },
        ["st_unauth"]  = new[] { "وافق على التصحيح من شاشة الهاتف", "Approve debugging on the phone screen", "Autorisez le débogage sur le téléphone" },
        ["st_offline"] = new[] { "غير متاح", "Offline", "Hors ligne" },
        ["virtual"]    = new[] { "جهاز افتراضي", "Virtual device", "Appareil virtuel" },
        // الملفات
        ["tabFiles"]  = new[] { "الملفات", "Files", "Fichiers" },
        ["tabApps"]   = new[] { "التطبيقات", "Apps", "Applications" },
        ["tabDiag"]   = new[] { "فحص الجهاز", "Diagnostics", "Diagnostic" },
        ["tabLog"]    = new[] { "السجل", "Log", "Journal" },
        ["up"]        = new[] { "للأعلى", "Up", "Monter" },
        ["go"]        = new[] { "انتقال", "Go", "Aller" },
        ["pl_storage"]   = new[] { "التخزين", "Storage", "Stockage" },
        ["pl_download"]  = new[] { "التنزيلات", "Downloads", "Téléchargements" },
        ["pl_dcim"]      = new[] { "الكاميرا", "Camera", "Appareil photo" },
        ["pl_pictures"]  = new[] { "الصور", "Pictures", "Images" },
        ["pl_documents"] = new[] { "المستندات", "Documents", "Documents" },
        ["colName"]   = new[] { "الاسم", "Name", "Nom" },
        ["colSize"]   = new[] { "الحجم", "Size", "Taille" },
        ["colDate"]   = new[] { "التاريخ", "Date", "Date" },
        ["sendFiles"]   = new[] { "إرسال ملفات إلى الجهاز", "Send files to device", "Envoyer des fichiers" },
        ["sendFolder"]  = new[] { "إرسال مجلد", "Send folder", "Envoyer un dossier" },
        ["receive"]     = new[] { "نسخ المحدد إلى الحاسوب", "Copy selected to PC", "Copier la sélection vers le PC" },
        ["newFolder"]   = new[] { "مجلد جديد", "New folder", "Nouveau dossier" },
        ["openReceive"] = new[] { "فتح مجلد الاستلام", "Open received folder", "Ouvrir le dossier de réception" },
        ["dropHint"]    = new[] { "اسحب الملفات من ويندوز وأفلتها هنا لإرسالها إلى المجلد المعروض", "Drag files from Windows and drop them here to send them to the shown folder", "Glissez des fichiers depuis Windows et déposez-les ici pour les envoyer dans le dossier affiché" },
        ["dropApk"]     = new[] { "اسحب ملف APK وأفلته هنا لتثبيته", "Drag an APK file and drop it here to install it", "Glissez un fichier APK ici pour l'installer" },
        // التطبيقات
        ["installApk"] = new[] { "تثبيت APK", "Install APK", "Installer un APK" },
        ["launch"]     = new[] { "فتح", "Open", "Ouvrir" },
        ["uninstall"]  = new[] { "إزالة", "Uninstall", "Désinstaller" },
        ["screenshot"] = new[] { "لقطة شاشة", "Screenshot", "Capture d'écran" },
        // عام
        ["cancel"] = new[] { "إلغاء", "Cancel", "Annuler" },
        ["ok"]     = new[] { "موافق", "OK", "OK" },
        ["create"] = new[] { "إنشاء", "Create", "Créer" },
        ["save"]   = new[] { "حفظ", "Save", "Enregistrer" },
        ["browse"] = new[] { "استعراض…", "Browse…", "Parcourir…" },
        ["noDevice"]  = new[] { "اختر جهازًا يعمل أولًا (شغّل جهازًا افتراضيًا أو صِل هاتفًا).", "Select a running device first (start a virtual device or connect a phone).", "Sélectionnez d'abord un appareil en marche (démarrez un appareil virtuel ou connectez un téléphone)." },
        ["noSdk"]     = new[] { "لم يُعثر على أدوات أندرويد (SDK). حدّد مسارها من الإعدادات.", "Android SDK tools were not found. Set their folder in Settings.", "Les outils Android (SDK) sont introuvables. Indiquez leur dossier dans Paramètres." },
        ["noAdb"]     = new[] { "لم يُعثر على adb. حدّد مسار أدوات أندرويد من الإعدادات.", "adb was not found. Set the Android tools folder in Settings.", "adb est introuvable. Indiquez le dossier des outils Android dans Paramètres." },
        ["noScrcpy"]  = new[] { "أداة عرض الهاتف (scrcpy) غير موجودة. حدّد مجلدها من الإعدادات.", "The phone mirroring tool (scrcpy) was not found. Set its folder in Settings.", "L'outil d'affichage du téléphone (scrcpy) est introuvable. Indiquez son dossier dans Paramètres." },
        ["lowMem"]    = new[] { "الذاكرة المتاحة {0} ميجابايت والجهاز يحتاج نحو {1} ميجابايت. أغلق بعض البرامج أو اختر الوضع الخفيف. هل تريد المحاولة على أي حال؟", "Available memory is {0} MB and the device needs about {1} MB. Close some programs or choose Light mode. Try anyway?", "La mémoire disponible est de {0} Mo et l'appareil a besoin d'environ {1} Mo. Fermez des programmes ou choisissez le mode Léger. Essayer quand même ?" },
        ["ramRaised"] = new[] { "هذه النسخة من أندرويد تحتاج ذاكرة أكبر من الوضع المختار، وقد رفع المحاكي الذاكرة تلقائيًا.", "This Android version needs more memory than the chosen mode; the emulator raised it automatically.", "Cette version d'Android demande plus de mémoire que le mode choisi ; l'émulateur l'a augmentée automatiquement." },
        ["ramFail"]   = new[] { "تعذّر التشغيل: الذاكرة المتاحة في ويندوز لا تكفي. أغلق بعض البرامج أو استخدم نسخة أندرويد أخف.", "Could not start: Windows does not have enough free memory. Close some programs or use a lighter Android version.", "Démarrage impossible : mémoire Windows insuffisante. Fermez des programmes ou utilisez une version d'Android plus légère." },
        ["starting"]  = new[] { "جارٍ تشغيل {0}…", "Starting {0}…", "Démarrage de {0}…" },
        ["stopped"]   = new[] { "توقف الجهاز {0}.", "Device {0} stopped.", "L'appareil {0} s'est arrêté." },
        ["sending"]   = new[] { "إرسال {0}", "Sending {0}", "Envoi de {0}" },
        ["receiving"] = new[] { "نسخ {0}", "Copying {0}", "Copie de {0}" },
        ["installing"] = new[] { "تثبيت {0}", "Installing {0}", "Installation de {0}" },
        ["done"]      = new[] { "اكتملت العملية: {0} ناجح، {1} فاشل.", "Finished: {0} succeeded, {1} failed.", "Terminé : {0} réussi(s), {1} échoué(s)." },
        ["cancelled"] = new[] { "أُلغيت العملية.", "Operation cancelled.", "Opération annulée." },
        ["ready"]     = new[] { "جاهز", "Ready", "Prêt" },
        ["confirmDelete"]    = new[] { "سيُحذف «{0}» نهائيًا من الجهاز. هل تريد المتابعة؟", "“{0}” will be permanently deleted from the device. Continue?", "« {0} » sera supprimé définitivement de l'appareil. Continuer ?" },
        ["confirmDeleteN"]   = new[] { "سيُحذف {0} عنصر نهائيًا من الجهاز. هل تريد المتابعة؟", "{0} items will be permanently deleted from the device. Continue?", "{0} éléments seront supprimés définitivement de l'appareil. Continuer ?" },
        ["confirmDeleteAvd"] = new[] { "سيُحذف الجهاز الافتراضي «{0}» مع كل تطبيقاته وملفاته ({1}). لا يمكن التراجع. هل تريد المتابعة؟", "The virtual device “{0}” will be deleted with all its apps and files ({1}). This cannot be undone. Continue?", "L'appareil virtuel « {0} » sera supprimé avec toutes ses applications et fichiers ({1}). Action irréversible. Continuer ?" },
        ["confirmUninstall"] = new[] { "هل تريد إزالة التطبيق «{0}»؟", "Uninstall the app “{0}”?", "Désinstaller l'application « {0} » ?" },
        ["stopFirst"]        = new[] { "أوقف الجهاز قبل حذفه.", "Stop the device before deleting it.", "Arrêtez l'appareil avant de le supprimer." },
        ["confirmExit"]      = new[] { "توجد أجهزة افتراضية تعمل. هل تريد إيقافها قبل الإغلاق؟", "Virtual devices are still running. Stop them before closing?", "Des appareils virtuels sont en marche. Les arrêter avant de fermer ?" },
        ["folderName"] = new[] { "اسم المجلد الجديد", "New folder name", "Nom du nouveau dossier" },
        ["badName"]    = new[] { "الاسم غير صالح.", "The name is not valid.", "Le nom n'est pas valide." },
        ["failed"]     = new[] { "فشلت العملية", "The operation failed", "L'opération a échoué" },
        ["shotSaved"]  = new[] { "حُفظت لقطة الشاشة في {0}", "Screenshot saved to {0}", "Capture enregistrée dans {0}" },
        // حوار الجهاز الجديد
        ["nd_title"] = new[] { "جهاز افتراضي جديد", "New virtual device", "Nouvel appareil virtuel" },
        ["nd_name"]  = new[] { "الاسم (حروف إنجليزية وأرقام)", "Name (English letters and digits)", "Nom (lettres latines et chiffres)" },
        ["nd_image"] = new[] { "نسخة أندرويد", "Android version", "Version d'Android" },
        ["nd_screen"] = new[] { "الشاشة", "Screen", "Écran" },
        ["nd_data"]  = new[] { "مساحة التخزين (جيجابايت)", "Storage (GB)", "Stockage (Go)" },
        ["nd_noImages"] = new[] { "لا توجد نسخ أندرويد مثبتة داخل مجلد الأدوات.", "No Android versions are installed in the tools folder.", "Aucune version d'Android n'est installée dans le dossier des outils." },
        ["nd_exists"]   = new[] { "يوجد جهاز بهذا الاسم.", "A device with this name already exists.", "Un appareil porte déjà ce nom." },
        ["nd_space"]    = new[] { "المساحة الفارغة على القرص {0} ميجابايت والمطلوب {1} ميجابايت.", "The disk has {0} MB free and {1} MB is needed.", "Le disque a {0} Mo libres et il en faut {1}." },
        ["diskFail"] = new[] { "تعذّر التشغيل: يطلب المحاكي {0} ميجابايت فارغة على قرص الأجهزة الافتراضية والمتاح {1} ميجابايت. أفرغ مساحة أو انقل مجلد الأجهزة إلى قرص آخر من الإعدادات.", "Could not start: the emulator asks for {0} MB free on the virtual devices disk and {1} MB is available. Free some space or move the devices folder to another disk in Settings.", "Démarrage impossible : l'émulateur demande {0} Mo libres sur le disque des appareils virtuels et {1} Mo sont disponibles. Libérez de l'espace ou déplacez le dossier des appareils dans Paramètres." },
        // تسريع الرسم
        ["set_gpu"]     = new[] { "وضع الرسم", "Graphics mode", "Mode graphique" },
        ["gpu_auto"]    = new[] { "بطاقة الرسم — أسرع، لكنه قد يُغلق الجهاز فجأة مع بعض تعريفات NVIDIA", "Graphics card — faster, but may close the device suddenly with some NVIDIA drivers", "Carte graphique — plus rapide, mais peut fermer l'appareil avec certains pilotes NVIDIA" },
        ["gpu_soft"]    = new[] { "برمجي — الأكثر ثباتًا (الافتراضي)", "Software — most stable (default)", "Logiciel — le plus stable (par défaut)" },
        ["gpuCrash"]    = new[] { "أُغلق الجهاز الافتراضي فجأة، وغالبًا السبب تعريف بطاقة الرسم. جرّب «وضع الرسم: برمجي» من الإعدادات.", "The virtual device closed unexpectedly, most likely because of the graphics driver. Try “Graphics mode: Software” in Settings.", "L'appareil virtuel s'est fermé de façon inattendue, sans doute à cause du pilote graphique. Essayez « Mode graphique : Logiciel » dans Paramètres." },
        // تنزيل أدوات أندرويد عند اللزوم
        ["su_title"]    = new[] { "تنزيل أدوات أندرويد", "Download Android tools", "Télécharger les outils Android" },
        ["su_btn"]      = new[] { "تنزيل أدوات أندرويد…", "Download Android tools…", "Télécharger les outils Android…" },
        ["su_intro"]    = new[] { "يحتاج تشغيل الأجهزة الافتراضية إلى أدوات أندرويد الرسمية. تُنزَّل مباشرة من خوادم Google إلى حاسوبك، ويُتحقق من سلامتها قبل التثبيت.", "Virtual devices need the official Android tools. They are downloaded straight from Google's servers to your PC and verified before installation.", "Les appareils virtuels nécessitent les outils Android officiels. Ils sont téléchargés directement depuis les serveurs de Google et vérifiés avant l'installation." },
        ["su_folder"]   = new[] { "مجلد التثبيت", "Installation folder", "Dossier d'installation" },
        ["su_loading"]  = new[] { "جارٍ قراءة قائمة الأدوات من Google…", "Reading the tools list from Google…", "Lecture de la liste des outils chez Google…" },
        ["su_netFail"]  = new[] { "تعذّر الاتصال بخوادم Google. تحقق من الإنترنت ثم أعد المحاولة.", "Could not reach Google's servers. Check the internet connection and try again.", "Impossible de joindre les serveurs de Google. Vérifiez la connexion Internet et réessayez." },
        ["su_k_platform-tools"] = new[] { "أداة الاتصال بالأجهزة (adb)", "Device connection tool (adb)", "Outil de connexion (adb)" },
        ["su_k_emulator"]       = new[] { "محاكي أندرويد", "Android Emulator", "Émulateur Android" },
        ["su_k_image"]          = new[] { "نسخة أندرويد 9 الخفيفة", "Light Android 9 version", "Version légère d'Android 9" },
        ["su_have"]     = new[] { "مثبّت", "Installed", "Installé" },
        ["su_need"]     = new[] { "سيُنزَّل", "Will be downloaded", "Sera téléchargé" },
        ["su_total"]    = new[] { "حجم التنزيل: {0} — المساحة المطلوبة على القرص: نحو {1}", "Download size: {0} — disk space needed: about {1}", "Taille du téléchargement : {0} — espace disque requis : environ {1}" },
        ["su_license"]  = new[] { "اتفاقية ترخيص Google (بالإنجليزية)", "Google licence agreement", "Contrat de licence Google (en anglais)" },
        ["su_accept"]   = new[] { "قرأت اتفاقية الترخيص وأوافق عليها", "I have read and accept the licence agreement", "J'ai lu et j'accepte le contrat de licence" },
        ["su_go"]       = new[] { "تنزيل وتثبيت", "Download and install", "Télécharger et installer" },
        ["su_close"]    = new[] { "إغلاق", "Close", "Fermer" },
        ["su_nothing"]  = new[] { "كل الأدوات مثبّتة في هذا المجلد.", "All tools are already installed in this folder.", "Tous les outils sont déjà installés dans ce dossier." },
        ["su_space"]    = new[] { "المساحة الفارغة {0} والمطلوب نحو {1}. اختر قرصًا آخر.", "Free space is {0} and about {1} is needed. Choose another disk.", "Espace libre : {0} ; il faut environ {1}. Choisissez un autre disque." },
        ["su_download"] = new[] { "تنزيل {0}: {1} من {2}", "Downloading {0}: {1} of {2}", "Téléchargement de {0} : {1} sur {2}" },
        ["su_verify"]   = new[] { "التحقق من سلامة {0}…", "Verifying {0}…", "Vérification de {0}…" },
        ["su_extract"]  = new[] { "تثبيت {0}…", "Installing {0}…", "Installation de {0}…" },
        ["su_badsum"]   = new[] { "الملف المنزَّل غير مطابق لبصمة Google فحُذف. أعد المحاولة.", "The downloaded file did not match Google's checksum and was deleted. Try again.", "Le fichier téléchargé ne correspond pas à l'empreinte de Google et a été supprimé. Réessayez." },
        ["su_done"]     = new[] { "اكتمل تثبيت أدوات أندرويد.", "Android tools were installed.", "Les outils Android ont été installés." },
        ["su_resume"]   = new[] { "توقف التنزيل. اضغط «تنزيل وتثبيت» للمتابعة من حيث توقف.", "The download stopped. Press “Download and install” to continue where it stopped.", "Le téléchargement s'est arrêté. Appuyez sur « Télécharger et installer » pour reprendre." },
        ["su_ask"]      = new[] { "أدوات أندرويد غير موجودة على هذا الحاسوب. هل تريد تنزيلها الآن؟", "The Android tools are not on this PC. Download them now?", "Les outils Android sont absents de ce PC. Les télécharger maintenant ?" },
        // الإعدادات
        ["set_sdk"]     = new[] { "مجلد أدوات أندرويد (SDK)", "Android tools folder (SDK)", "Dossier des outils Android (SDK)" },
        ["set_avd"]     = new[] { "مجلد الأجهزة الافتراضية", "Virtual devices folder", "Dossier des appareils virtuels" },
        ["set_scrcpy"]  = new[] { "مجلد أداة عرض الهاتف (scrcpy)", "Phone mirroring tool folder (scrcpy)", "Dossier de l'outil d'affichage (scrcpy)" },
        ["set_receive"] = new[] { "مجلد استلام الملفات على الحاسوب", "Folder for files received on the PC", "Dossier de réception sur le PC" },
        ["set_lang"]    = new[] { "اللغة", "Language", "Langue" },
        // فحص الجهاز
        ["d_cpu"]    = new[] { "المعالج", "Processor", "Processeur" },
        ["d_hv"]     = new[] { "تسريع المحاكاة (Hypervisor)", "Emulation acceleration (hypervisor)", "Accélération (hyperviseur)" },
        ["d_hvOn"]   = new[] { "مفعّل", "Enabled", "Activé" },
        ["d_hvOff"]  = new[] { "غير مفعّل — فعّل Virtualization من BIOS ثم ميزة Windows Hypervisor Platform", "Disabled — enable Virtualization in the BIOS, then the Windows Hypervisor Platform feature", "Désactivé — activez la virtualisation dans le BIOS, puis la fonction Windows Hypervisor Platform" },
        ["d_unknown"] = new[] { "غير معروف", "Unknown", "Inconnu" },
        ["d_ram"]    = new[] { "الذاكرة: {0} ميجابايت متاحة من {1}", "Memory: {0} MB free of {1}", "Mémoire : {0} Mo libres sur {1}" },
        ["d_commit"] = new[] { "الذاكرة القابلة للحجز: {0} ميجابايت متاحة من {1} (المحاكي يحتاج ذاكرة الجهاز + 512)", "Committable memory: {0} MB free of {1} (the emulator needs device memory + 512)", "Mémoire réservable : {0} Mo libres sur {1} (l'émulateur demande la mémoire de l'appareil + 512)" },
        ["d_disk"]   = new[] { "المساحة الفارغة في قرص الأجهزة: {0} ميجابايت", "Free space on the devices disk: {0} MB", "Espace libre sur le disque des appareils : {0} Mo" },
        ["d_sdk"]    = new[] { "أدوات أندرويد", "Android tools", "Outils Android" },
        ["d_missing"] = new[] { "غير موجود", "Not found", "Introuvable" },
        ["d_images"] = new[] { "نسخ أندرويد المثبتة", "Installed Android versions", "Versions d'Android installées" },
        ["d_accel"]  = new[] { "فحص التسريع من المحاكي", "Emulator acceleration check", "Vérification de l'accélération" },
        ["d_limits"] = new[] { "حدود معروفة: التطبيقات المصرفية وبعض الألعاب قد ترفض العمل على جهاز افتراضي، ولا يتجاوز البرنامج أي حماية.", "Known limits: banking apps and some games may refuse to run on a virtual device; the program bypasses no protection.", "Limites connues : les applications bancaires et certains jeux peuvent refuser un appareil virtuel ; le programme ne contourne aucune protection." },
        // عن المبرمج
        ["ab_free"]   = new[] { "برنامج مجاني بلا إعلانات.", "Free program, no ads.", "Programme gratuit, sans publicité." },
        ["ab_site"]   = new[] { "الموقع الرئيسي", "Main website", "Site principal" },
        ["ab_apps"]   = new[] { "مكتبة البرامج", "Programs library", "Bibliothèque de programmes" },
        ["ab_fb"]     = new[] { "صفحة فيسبوك", "Facebook page", "Page Facebook" },
        ["ab_credits"] = new[] { "يعتمد على محاكي أندرويد الرسمي و adb من Google، و scrcpy من Genymobile (Apache-2.0). لا تُضمَّن هذه الأدوات داخل البرنامج.", "Built on Google's official Android Emulator and adb, and scrcpy by Genymobile (Apache-2.0). These tools are not bundled with the program.", "Repose sur l'émulateur Android officiel et adb de Google, et scrcpy de Genymobile (Apache-2.0). Ces outils ne sont pas inclus dans le programme." },
    };

    /// <summary>
    /// Indexes 1 for "en", 2 for "fr" and 0 otherwise. A key missing from the table is returned
    /// unchanged, so callers never get null. For example, T("colName") with Lang "fr" gives "Nom",
    /// while T("nope") gives "nope".
    /// </summary>
    public static string T(string key) => S.TryGetValue(key, out var a) ? (Lang == "en" ? a[1] : Lang == "fr" ? a[2] : a[0]) : key;
    /// <summary>
    /// Looks up the text and then formats it, so F("done", 3, 1) in English gives "Finished: 3
    /// succeeded, 1 failed." Because string.Format is used, passing fewer arguments than the text's
    /// highest placeholder needs throws FormatException. A missing key is formatted as its own
    /// name.
    /// </summary>
    public static string F(string key, params object[] a) => string.Format(T(key), a);
}
