/*
 * Four AI providers with explicit numbers that stay fixed whatever the member order.
 */
namespace AlveNix.Core.enums
{
    public enum AiProviderType
    {
        Gemini = 0,
        Ollama = 1,
        OpenAI = 2,
        Sarvam = 3
    }
}
