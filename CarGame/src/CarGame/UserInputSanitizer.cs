namespace CarGame
{
    /// <summary>
    /// The onValidateInput of the game's text fields (login, add friend, chat and the input form):
    /// each typed character is kept, replaced, or rejected with '\0', as an InputField expects.
    /// </summary>
    public static class UserInputSanitizer
    {
        /// <summary>
        /// Emoji arrive as two surrogate halves, which the fields would store one at a time and
        /// which the game's fonts cannot show, so they are rejected, as are control characters.
        /// The typographic quotes that phone keyboards put in are replaced with plain ones.
        /// </summary>
        public static char Validate(char c)
        {
            if (char.IsSurrogate(c) || char.IsControl(c))
            {
                return '\0';
            }

            switch (c)
            {
                case '\u2018':
                case '\u2019':
                    return '\'';
                case '\u201C':
                case '\u201D':
                    return '"';
                default:
                    return c;
            }
        }
    }
}
