/*
 * Editor operations on fonts, links, images and the selected text.
 */
namespace AlveNix.Core.Interfaces;

public interface IEditorInteraction
{
    void SetFontSize(int size);
    void SetFontFamily(string font);
    void InsertHyperlink(string text, string url);

    void InsertImage(string imagePath);
    string GetSelectedText();
}
