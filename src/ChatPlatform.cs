/*
 * Names the three chat platforms the program tells apart.
 */
namespace TgTranslateDemo;

internal enum ChatPlatform { Telegram, Messenger, WhatsApp }
