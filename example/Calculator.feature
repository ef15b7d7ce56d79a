@calculator
Feature: Calculator
  Adds numbers so that no sum goes wrong

@smoke
Scenario: Add two numbers
  Given the first number is 50
  And the second number is 70
  When the numbers are added
  Then the result should be 120

Scenario: Add a list of numbers
  Sums every number of the table
  Given the numbers
    | number |
    | 1      |
    | 2      |
  When the numbers are added
  Then the result should be 3

Scenario: Subtract two numbers
  Given the first number is 5
  When the second number is subtracted
  Then the result should be 2

Scenario: Divide two numbers
  Given the first number is 6
  When the numbers are divided
  Then the result should be 6

Scenario: Add with a wrong expectation
  Given the first number is 1
  When the numbers are added
  Then the result should be 2

@ignore
Scenario: Multiply two numbers
  Given the first number is 2
  When the numbers are multiplied
  Then the result should be 2

Scenario Outline: Add
  Given the first number is <a>
  And the second number is <b>
  When the numbers are added
  Then the result should be <sum>

  Examples:
    | a | b | sum |
    | 1 | 2 | 3   |
    | 2 | 2 | 4   |

  Examples:
    | a | b | sum |
    | 3 | 4 | 7   |

  Examples: Fast
    | a | b | sum |
    | 0 | 0 | 0   |
