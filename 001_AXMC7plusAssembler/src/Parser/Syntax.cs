namespace AX.MC7plus.Assembler.Parser
{
    /// <summary>
    /// Parent class to all syntax tree node types 
    /// </summary>
    internal abstract class Syntax
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Syntax"/> class.
        /// </summary>
        /// <param name="line">The line.</param>
        /// <param name="col">The col.</param>
        protected Syntax(int line, int col)
        {
            this.Line = line;
            this.Col = col;
        }

        /// <summary>
        /// Gets the source line from where this syntax element was derived.
        /// </summary>
        /// <value>The source line.</value>
        public int Line { get; }

        /// <summary>
        /// Gets the source column from where this syntax element was driven.
        /// </summary>
        /// <value>The source column.</value>
        public int Col { get; }
    }
}
